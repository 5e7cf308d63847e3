/*
 * Provides a word-wrapping label whose visible line count can be capped.
 */
namespace GalreBex;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using System.Dynamic;

public class LineLimitedLabel : Label
{
    public LineLimitedLabel( int maxLines = 1 )
    {
        this.MaxLines = maxLines;
        this.LineBreakMode = LineBreakMode.WordWrap;
    }

    /// <summary>
    /// A call with no arguments picks this constructor over the optional-parameter one, so MaxLines
    /// keeps its default.
    /// </summary>
    public LineLimitedLabel()
    {
        this.LineBreakMode = LineBreakMode.WordWrap;
    }



    public void HighlightSubstring()
    {
    }
}
