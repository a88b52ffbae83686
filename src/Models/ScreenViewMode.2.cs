namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Режим отображения экрана КДС.
    /// Orders — классический режим, работа с заказами/блюдами.
    /// Dishes — режим просмотра блюд.
    /// </summary>
    public enum ScreenViewMode
    {
        /// <summary>
        /// Orders is the first member and so the default value.
        /// </summary>
        Orders,
        Dishes
    }
}
