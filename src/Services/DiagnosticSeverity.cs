namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Уровень критичности диагностической записи.
    /// </summary>
    public enum DiagnosticSeverity
    {
        /// <summary>Предупреждение.</summary>
        Warning,
        /// <summary>Ошибка.</summary>
        Error
    }
}
