/*
 * Joins organization, terminal and optional crm ids into one restaurant id by plain concatenation,
 * with no separator. It splits such ids back apart either by fixed 36-character widths or by a
 * delimiter.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class RestarauntIdBuilder
    {
        private static int GUID_LENGTH = 36;
        
        public static string Build(string organizationId, string terminalId)
        {
            return organizationId + terminalId;
        }

        public static string Build(string organizationId, string terminalId, string crmId)
        {
            return organizationId + terminalId + crmId;
        }

        /// <summary>
        /// Without a delimiter, the first 36 characters are the organization id. The next 36 are
        /// the terminal id when the string is at least 72 long, and anything past 72 is the crm id.
        /// A 40-character id gives (first 36, null, null), dropping the last four, and an id under
        /// 36 becomes the organization id whole.
        /// </summary>
        public static (string organizationId, string terminalId, string crmId) GetRestrauntInfoFromRestrauntId(string restarauntId, string delimitter = "")
        {
            if (string.IsNullOrEmpty(restarauntId))
            {
                return (null, null, null);
            }

            string organisationId = null;
            string terminalId = null;
            string crmId = null;

            if (string.IsNullOrEmpty(delimitter))
            {
                if (restarauntId.Length < GUID_LENGTH)
                {
                    return (restarauntId, null, null);
                }

                organisationId = restarauntId.Substring(0, GUID_LENGTH);
                if (restarauntId.Length >= 2 * GUID_LENGTH)
                {
                    terminalId = restarauntId.Substring(GUID_LENGTH, GUID_LENGTH);
                }
                if (restarauntId.Length > 2 * GUID_LENGTH)
                {
                    crmId = restarauntId.Substring(2 * GUID_LENGTH);
                }
            }
            else
            {
                // Empty tokens are dropped, so "a;;b" with ";" gives organization "a" and terminal
                // "b". Tokens beyond the third are ignored.
                string[] tokens = restarauntId.Split(new string[] { delimitter }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0) organisationId = tokens[0];
                if (tokens.Length > 1) terminalId = tokens[1];
                if (tokens.Length > 2) crmId = tokens[2];
            }
            return (organisationId, terminalId, crmId);
        }
    }
}
