// Stand-in for Office's shared library (Microsoft.Office.Core): ribbon interfaces, CommandBars'
// idMso commands of a window, LanguageSettings and COMAddIn.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    /// <summary>The built-in commands of one Outlook window, by idMso; unknown ids fail as in Office.</summary>
    public class CommandBars
    {
        private readonly IDictionary<string, Tuple<Func<bool>, Action>> commands;

        internal CommandBars(IDictionary<string, Tuple<Func<bool>, Action>> commands) { this.commands = commands; }

        public bool GetVisibleMso(string idMso) => Lookup(idMso) != null;

        public bool GetEnabledMso(string idMso) => Lookup(idMso).Item1();

        public void ExecuteMso(string idMso)
        {
            Tuple<Func<bool>, Action> command = Lookup(idMso);
            if (!command.Item1()) throw new COMException("The command \"" + idMso + "\" is not enabled.");
            command.Item2();
        }

        private Tuple<Func<bool>, Action> Lookup(string idMso) =>
            idMso != null && commands.TryGetValue(idMso, out Tuple<Func<bool>, Action> command)
                ? command
                : throw new ArgumentException("Value does not fall within the expected range: " + idMso);
    }

    public class LanguageSettings
    {
        public LanguageIds LanguageID { get; } = new LanguageIds();

        /// <summary>LanguageID is an indexed property in Office; this object carries its indexer.</summary>
        public sealed class LanguageIds
        {
            public int this[MsoAppLanguageID Id] => CultureInfo.CurrentUICulture.LCID;
        }
    }

    public class COMAddIn
    {
        public string ProgId { get; internal set; }
        public object Object { get; set; }
    }
}
