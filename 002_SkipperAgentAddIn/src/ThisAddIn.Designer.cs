namespace Skipper.Agent.AddIn
{
    /// <summary>
    /// The loader's generated part: the add-in's entry class and its registration with the
    /// loader's startup and shutdown events.
    /// </summary>
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            InternalStartup();
        }
    }

    /// <summary>
    /// Gives the add-in's code access to the loaded add-in object.
    /// </summary>
    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
