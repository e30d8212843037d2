/*
 * Holds an opened Outlook item together with the Redemption session it came from, so disposing the
 * holder releases both COM references together.
 */
using System;
using System.Runtime.InteropServices;
using Redemption;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowScopedCurrentItem : IDisposable
    {
        private readonly RDOSession session;

        public WorkflowScopedCurrentItem(RDOSession session, object item)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        public object Item { get; }

        public void Dispose()
        {
            // The item is released before the session that produced it; each release ignores null
            // and non-COM values and swallows errors.
            ReleaseComObject(Item);
            ReleaseComObject(session);
        }

        private static void ReleaseComObject(object? target)
        {
            if (target == null || !Marshal.IsComObject(target))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(target);
            }
            catch
            {
            }
        }
    }
}
