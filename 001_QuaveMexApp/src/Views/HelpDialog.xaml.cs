namespace QuaveMex.App.Views;

/* Режим раскладки окна "О программе". */
public enum HelpInfoLayout
{
    /// <summary>
    /// Standard is the zero value, so it is the default layout.
    /// </summary>
    Standard,
    CompactTwoColumn
}
