/*
 * Builds the stage page as one HTML string from Model: a head with styles and scripts, then each
 * tile's HTML in order inside one row.
 */
using System.Net;
using System.Text;

namespace LordeBex.ViewModels.CSHTML
{
    /// <summary>
    /// The stage page: the stage and tile styles, the tiles' click scripts and the tiles' own HTML.
    /// </summary>
    public class StageView
    {
        public RazorModel Model { get; set; }

        /// <summary>
        /// Model must be set first. Only the title is HTML-encoded; styles, actions and tile HTML
        /// go in as given, so they must already be valid CSS, script and markup.
        /// </summary>
        public string GenerateString()
        {
            var page = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
            page.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            page.Append($"<title>{WebUtility.HtmlEncode(Model.Title)}</title>\n");
            page.Append($"<style>\n{Model.Styles}</style>\n");
            page.Append($"<script>\n{Model.Actions}</script>\n");
            page.Append("</head>\n<body>\n<div class=\"container-fluid\">\n<div class=\"row\">\n");
            foreach (var html in Model.TilesHTML)
            {
                page.Append(html);
            }
            page.Append("</div>\n</div>\n</body>\n</html>\n");
            return page.ToString();
        }
    }
}
