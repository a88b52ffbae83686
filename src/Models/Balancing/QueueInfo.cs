using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Информация об очереди для алгоритма балансировки.
    /// Строится из ответа кухонного сервера (GET /api/settings).
    /// </summary>
    public class QueueInfo
    {
        /// <summary>Уникальный индекс</summary>
        public string Id { get; set; }

        /// <summary>Код очереди</summary>
        public string Code { get; set; }

        /// <summary>Человекочитаемое имя</summary>
        public string Name { get; set; }

        /// <summary>
        /// Название, которое используется в настройках KDS.
        /// Сервер может возвращать Name пустым и хранить отображаемое имя в Code —
        /// используем Name, если он есть, иначе Code.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? Code : Name;

        /// <summary>Идентификатор связанного очередного типа</summary>
        public string TypeId { get; set; }

        /// <summary>Список исключённых кухонных точек</summary>
        public HashSet<string> ExcludedCookingPlaces { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Статус начала "базы" очередного типа для подсчета длины очереди.
        /// </summary>
        public int BalancingStartStatus { get; set; } = 1;

        /// <summary>
        /// Статус окончания "базы" очередного типа для подсчета длины очереди.
        /// </summary>
        public int BalancingEndStatus { get; set; } = 7;
    }
}
