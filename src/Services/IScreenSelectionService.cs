/*
 * Contract for choosing a screen by code and for reading screen definitions and filter settings,
 * either by code or for the current selection.
 */
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public interface IScreenSelectionService
    {
        void SelectScreenByCode(string code);
        ScreenFilterSettings GetFilterByCode(string code);
        KdsScreenDto GetScreenByCode(string code);
        ScreenFilterSettings GetCurrentFilter();
    }
}
