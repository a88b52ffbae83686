using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Состояние кухонного дисплея
    /// </summary>
    public class WebKDSScreen
    {
        /// <summary>
        /// Orders shown on the screen; Version changes when the state changes, so a form can
        /// compare it to skip redrawing.
        /// </summary>
        public List<KitchenOrder> Orders { get; set; }

        /// <summary>
        /// Версия состояния для детекции изменений на форме.
        /// </summary>
        public ulong Version { get; set; }
    }
}
