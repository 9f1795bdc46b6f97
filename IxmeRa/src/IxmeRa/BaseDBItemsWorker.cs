/*
 * Picks the databases a worker acts on from the context, using either the selected array or the
 * single DBItem, and logs failures under an import-specific header. In both the single item and
 * the array, the item that represents the current database counts as not selected.
 */
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.Licence;

namespace IxmeRa
{
    public abstract class BaseDBItemsWorker : BaseWorker
    {
        protected DBItem DBItem
        {
            get
            {
                DBItem dbItem = (DBItem)Context[typeof(DBItem)];
                return dbItem.IsSelfDBItem ? null : dbItem;
            }
        }

        protected DBItem[] DBItems
        {
            get
            {
                return (DBItem[])Context[typeof(DBItem[])];
            }
        }

        protected DBItem[] GetDBItems()
        {
            DBItem[] items = DBItems.Where(p => !p.IsSelfDBItem).ToArray();

            // Items chosen in the array take precedence. The single DBItem is used only when the
            // array yields none, and if neither exists the method throws.
            if (items.Length == 0 && DBItem == null)
                throw new BusException("Nie wybrano bazy danych");

            return (items.Length == 0) ? new DBItem[] { DBItem } : items;
        }

        protected override void Error(string objectName, string text)
        {
            if (objectName != null)
            {
                _log.WriteLine("Import danych do bazy " + objectName + " zakończony niepowodzeniem.");
            }
            _log.WriteLine(" - " + text);
            _hasErrors = true;
        }

    }
}
