/*
 * Defines asynchronous rendering to HTML strings: a named Razor view, a document by file name, a
 * workbook or text from RazorViewRendererParams, and a new workbook from the user session alone.
 */
using System.Threading.Tasks;

namespace web_core.Models
{
    /// <summary>
    /// Отрисовка представлений Razor и редакторов документов в HTML.
    /// </summary>
    public interface IRazorViewRenderer
    {
        Task<string> Render(string viewName, RazorViewRendererParams parameters);

        Task<string> RenderDocument(string fileName, RazorViewRendererParams renderParams);

        Task<string> RenderWorkbook(RazorViewRendererParams renderParams);

        Task<string> RenderNewWorkbook(UserSession user);

        Task<string> RenderText(RazorViewRendererParams renderParams);
    }
}
