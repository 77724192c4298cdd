/*
 * Builds the header line of an accounting log file: the given first field, then each accounting
 * field's header name, joined by the separator read from the settings when the object is created.
 * The field list comes from an AccountingRecord over an empty AccountingStruct. Data lines use the
 * same type, so header columns follow the order of the data columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixvera.IFace.Accountsettings;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    internal class AccountingHeader
    {
        private readonly AccountingPersistClient mSettings;
        private readonly string mFieldSeparator;

        internal AccountingHeader(AccountingPersistClient settingsClient)
        {
            Dus.Assert(settingsClient != null, "failed, settingsClient not initialized!");
            mSettings = settingsClient;

            mFieldSeparator = mSettings.GetAccountingFieldSeparator();

            Dus.Trace2("Created AccountingHeader");
        }


        internal string GetAccountingHeader(string firstField, out string usedSeparator)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(firstField);
            AccountingStruct accountingData = new AccountingStruct();
            // Only the field list is used here; the empty struct supplies no values, just the
            // field set and order.
            AccountingRecord accRecord = new AccountingRecord(mSettings, accountingData, mFieldSeparator);
            List<AccountingRecord.AccField> fields = accRecord.AccFields;
            foreach (AccountingRecord.AccField field in fields)
            {
                sb.Append(mFieldSeparator);
                sb.Append(field.headerName);
            }
            sb.Append("\r\n");
            Dus.Trace2(string.Format("Header: {0}", sb));

            // Handed back so the caller can write later records with the same separator as this
            // header.
            usedSeparator = mFieldSeparator;
            return sb.ToString();
        }
    }
}
