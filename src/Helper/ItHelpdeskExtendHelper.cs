/*
 * Formats a nullable date as dd/MM/yyyy, or an empty string for null; the invariant culture keeps
 * '/' as the separator, so 9 March 2026 gives 09/03/2026.
 */
using System;
using System.Globalization;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Helper
{
    public static class ItHelpdeskExtendHelper
    {
        public static string DateToString(DateTime? date)
        {
            return date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
