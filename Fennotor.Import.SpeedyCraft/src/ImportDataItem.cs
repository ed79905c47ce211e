/*
 * Subclasses the shared ImportDataItem without adding anything.
 */
namespace Fennotor.Import.SpeedyCraft
{
    public class ImportDataItem : Fennotor.Import.Data.ImportDataItem
    {
        public ImportDataItem()
        {

        }
    }
}
