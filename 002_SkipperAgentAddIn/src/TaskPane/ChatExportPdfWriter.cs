/*
 * Renders an HTML string to a PDF file by loading it into a WebView2 control inside an invisible
 * host form and printing it with WebView2's PDF printer. WriteAsync checks the path and gives the
 * browser a fresh temporary profile folder. It then shows the host form, starts the WebView2
 * environment, and waits for NavigateToHtmlAsync to finish rendering before printing. A finally
 * block deletes the profile folder through TryDeleteDirectoryAsync. Each await resumes on the
 * captured context, so the WinForms controls are only touched from the thread that created them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Skipper.Agent.AddIn.TaskPane
{
  internal sealed class ChatExportPdfWriter
  {
    public async Task WriteAsync(string html, string pdfPath, IWin32Window owner)
    {
      if (string.IsNullOrWhiteSpace(pdfPath))
      {
        throw new ArgumentException("PDF path is required.", nameof(pdfPath));
      }

      // The "N" GUID gives each export its own WebView2 profile folder, so deleting it afterwards
      // cannot touch another export's profile.
      string userDataFolder = Path.Combine(Path.GetTempPath(), "Skipper.Agent", "WebView2", "ExportPdf", Guid.NewGuid().ToString("N"));
      try
      {
        using (Form hostForm = CreateHiddenHostForm())
        using (WebView2 webView = new WebView2())
        {
          hostForm.Controls.Add(webView);
          webView.Dock = DockStyle.Fill;

          // The form is shown before WebView2 initialization so that the control has a window
          // handle to render into.
          if (owner != null)
          {
            hostForm.Show(owner);
          }
          else
          {
            hostForm.Show();
          }

          CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder).ConfigureAwait(true);
          await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
          await NavigateToHtmlAsync(webView, html ?? string.Empty).ConfigureAwait(true);

          CoreWebView2PrintSettings printSettings = environment.CreatePrintSettings();
          printSettings.ShouldPrintBackgrounds = true;
          printSettings.ShouldPrintHeaderAndFooter = false;

          // A false result is turned into an exception, so callers never see a silent failure.
          bool printed = await webView.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings).ConfigureAwait(true);
          if (!printed)
          {
            throw new InvalidOperationException("WebView2 did not complete the PDF print job.");
          }

          hostForm.Hide();
        }
      }
      finally
      {
        // The using block has already disposed the form and browser by the time this runs, but
        // profile files can still be locked briefly, which is why the delete retries.
        await TryDeleteDirectoryAsync(userDataFolder).ConfigureAwait(true);
      }
    }

    /// <summary>
    /// Placing the form at -32000,-32000 with zero opacity and no taskbar entry keeps it invisible,
    /// while the 900x1100 size still gives the page a layout area.
    /// </summary>
    private static Form CreateHiddenHostForm()
    {
      return new Form
      {
        FormBorderStyle = FormBorderStyle.None,
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.Manual,
        Location = new System.Drawing.Point(-32000, -32000),
        Size = new System.Drawing.Size(900, 1100),
        Opacity = 0
      };
    }

    /// <summary>
    /// Turns the one-shot NavigationCompleted event into a Task. The handler is attached before
    /// NavigateToString so the event cannot be missed, and it detaches itself on first use. A
    /// failed navigation faults the task with the WebErrorStatus value.
    /// </summary>
    private static Task NavigateToHtmlAsync(WebView2 webView, string html)
    {
      var completion = new TaskCompletionSource<bool>();
      EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
      handler = (sender, e) =>
      {
        webView.NavigationCompleted -= handler;
        if (e.IsSuccess)
        {
          completion.TrySetResult(true);
          return;
        }

        completion.TrySetException(new InvalidOperationException("WebView2 failed to render the chat export HTML: " + e.WebErrorStatus.ToString() + "."));
      };

      webView.NavigationCompleted += handler;
      webView.NavigateToString(html ?? string.Empty);
      return completion.Task;
    }

    /// <summary>
    /// Makes up to five attempts, waiting 100 ms after each transient failure. It then tries once
    /// more and swallows any error. If the folder stays locked, that is six attempts and about 500
    /// ms of waiting. A non-transient error stops the retries at once.
    /// </summary>
    private static async Task TryDeleteDirectoryAsync(string path)
    {
      if (string.IsNullOrWhiteSpace(path))
      {
        return;
      }

      for (int attempt = 0; attempt < 5; attempt++)
      {
        try
        {
          if (Directory.Exists(path))
          {
            Directory.Delete(path, true);
          }

          return;
        }
        catch (Exception exception)
        {
          if (!IsTransientDeleteFailure(exception))
          {
            return;
          }
        }

        await Task.Delay(100).ConfigureAwait(true);
      }

      try
      {
        if (Directory.Exists(path))
        {
          Directory.Delete(path, true);
        }
      }
      catch
      {
        // A temporary WebView2 profile can be cleaned later; do not hide a successful PDF write.
      }
    }

    /// <summary>
    /// IO and access-denied errors usually come from files that are still held open, so they are
    /// worth retrying.
    /// </summary>
    private static bool IsTransientDeleteFailure(Exception exception)
    {
      return exception is IOException || exception is UnauthorizedAccessException;
    }
  }
}
