/*
 * Decides what to do with one row object sent from a client table: create, update, delete, cancel
 * or nothing, based on its id and flag fields. A row id of -1 marks a row not yet stored, so
 * deleting or cancelling it gives no action, while changing it gives a create. False is returned
 * only for a null object or when no row id can be read. Otherwise the result is true, even when
 * the action is None.
 */
using Microsoft.VisualBasic;
using QXLib.Extensions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CYTEVIO
{
    public static class QXJsonToTableAction
    {
        /// <summary>
        /// Checks run in this order. A true rowdelete wins even when rowchange is false. A true
        /// rowcancel counts only for a changed row. Otherwise a changed row becomes Create or
        /// Update. A missing rowchange key counts as changed. For example, {"id":-1} gives Create,
        /// {"id":7,"rowchange":false} gives None, and {"id":7,"rowchange":false,"rowdelete":true}
        /// gives Delete.
        /// </summary>
        public static bool TryGetAction(JsonObject data, out QXJsonToTableActionType action)
        {
            action = QXJsonToTableActionType.None;
            if (data == null) { return false; }

            bool rowChange = (!data.ContainsKey("rowchange")) || data["rowchange"].ToBool() == true;
            // The "id" key takes precedence; "rowid" is read only when "id" is absent.
            int? rowID = data.ContainsKey("id") ? data["id"].ToInt() : data["rowid"].ToInt();

            if (rowID == null) { return false; }


            bool? isDeleteItem =  data["rowdelete"].ToBool();
            if (isDeleteItem != null && isDeleteItem == true)
            {
                //Do the action (Delete)
                action = rowID.Value == -1 ? QXJsonToTableActionType.None : QXJsonToTableActionType.Delete;
                return true;
            }

            bool? isCancelItem = data["rowcancel"].ToBool();
            if (isCancelItem != null && isCancelItem == true && rowChange)
            {
                if (rowID.Value != -1)
                {
                    //Do the action (Cancel)
                    action = QXJsonToTableActionType.Cancel;
                    return true;
                }
                else
                {
                    action = QXJsonToTableActionType.None;
                    return true;
                }
            }

            if (rowChange)
            {
                if (rowID.Value == -1)
                {
                    action = QXJsonToTableActionType.Create;

                }
                else
                {
                    action = QXJsonToTableActionType.Update;
                }
                return true;
            }

            // Reached for an unchanged row, which is valid input with no action.
            return true;

        }


        /// <summary>
        /// Behaves like TryGetAction when checkRowChange is true. When it is false, the cancel flag
        /// is ignored and every row that is not deleted becomes Create or Update by its id,
        /// whatever rowchange says; for example, {"id":7,"rowchange":false} then gives Update.
        /// </summary>
        public static bool TryGetActionEx(JsonObject data, bool checkRowChange, out QXJsonToTableActionType action)
        {
            action = QXJsonToTableActionType.None;
            if (data == null) { return false; }

            bool rowChange = (!data.ContainsKey("rowchange")) || data["rowchange"].ToBool() == true;
            int? rowID = data.ContainsKey("id") ? data["id"].ToInt() : data["rowid"].ToInt();

            if (rowID == null) { return false; }


            bool? isDeleteItem = data["rowdelete"].ToBool();
            if (isDeleteItem != null && isDeleteItem == true)
            {
                //Do the action (Delete)
                action = rowID.Value == -1 ? QXJsonToTableActionType.None : QXJsonToTableActionType.Delete;
                return true;
            }

            bool? isCancelItem = data["rowcancel"].ToBool();
            if (isCancelItem != null && isCancelItem == true && rowChange && checkRowChange)
            {
                if (rowID.Value != -1)
                {
                    //Do the action (Cancel)
                    action = QXJsonToTableActionType.Cancel;
                    return true;
                }
                else
                {
                    action = QXJsonToTableActionType.None;
                    return true;
                }
            }

            if (rowChange && checkRowChange)
            {
                if (rowID.Value == -1)
                {
                    action = QXJsonToTableActionType.Create;

                }
                else
                {
                    action = QXJsonToTableActionType.Update;
                }
                return true;
            }

            if (!checkRowChange)
            {
                if (rowID.Value == -1)
                {
                    action = QXJsonToTableActionType.Create;

                }
                else
                {
                    action = QXJsonToTableActionType.Update;
                }
                return true;
            }

            return true;

        }
    }
}
