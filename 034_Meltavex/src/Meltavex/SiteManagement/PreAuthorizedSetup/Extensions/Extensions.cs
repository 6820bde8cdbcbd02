/*
 * Extension helpers for a WinForms UI: one runs an action on the thread that owns a control, the
 * other turns a byte count into short text with a binary unit.
 */
using System;
using System.Windows.Forms;

namespace Meltavex.SiteManagement.PreAuthorizedSetup.Extensions
{
    public static class Extensions
    {
        public static void InvokeIfRequired(this Control control, Action action)
        {
            // InvokeRequired is true when called off the owning thread, and Invoke then blocks
            // until the action has run there.
            if (control.InvokeRequired)
            {
                control.Invoke((Delegate)action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Units step by 1024, largest first: 1536 gives "1.50 KB" and 3221225472 gives "3.00 GB".
        /// </summary>
        public static string ToReadableSize(this long fileSize)
        {
            const double kilobyteSize = 1024;
            const double megabyteSize = kilobyteSize * 1024;
            const double gigabyteSize = megabyteSize * 1024;
            const double terabyteSize = gigabyteSize * 1024;

            if (fileSize >= terabyteSize)
            {
                return $"{fileSize / terabyteSize:#,###,###,##0.00} TB";
            }

            if (fileSize >= gigabyteSize)
            {
                return $"{fileSize / gigabyteSize:#,###,###,##0.00} GB";
            }

            if (fileSize >= megabyteSize)
            {
                return $"{fileSize / megabyteSize:#,###,###,##0.00} MB";
            }

            if (fileSize >= kilobyteSize)
            {
                return $"{fileSize / kilobyteSize:#,###,###,##0.00} KB";
            }

            // Below 1024, including zero and negatives, the count is shown whole, so 512 gives
            // "512 B".
            return $"{fileSize:#,###,###,##0} B";
        }
    }
}
