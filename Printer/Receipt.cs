/*
 * Prints a receipt by turning a JSON array of PrintItem objects into one printed page.
 * PrintGenericReceipt stores the width and items in fields, then Print raises PrintPage, where
 * each non-image item is drawn below the previous one by a new TextHelper.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace Printer
{
    public class Receipt : IReceipt
    {
        private int _paperWidth = 72; //Medidas de impresion en mm
        private string _JSON;
        private List<DTO.PrintItem> _printItems;
        private int _y = 0;

        public bool PrintGenericReceipt(string JSON, int paperWidth)
        {
            _paperWidth = paperWidth;
            _JSON = JSON;
            PrintDocument pd = new PrintDocument();
            // StandardPrintController sends the job without the progress dialog the default
            // controller shows.
            pd.PrintController = new StandardPrintController();
            _printItems = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DTO.PrintItem>>(_JSON);
            pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);            
            pd.Print();
            // Returns true whenever Print does not throw.
            return true;
        }

        private void pd_PrintPage(object sender, PrintPageEventArgs ev)
        {
            // Starts at the top of the page each time the event fires; HasMorePages stays false,
            // so the job is one page.
            int y = 0;
            foreach(DTO.PrintItem _item in _printItems)
            {
                if(!_item.image)
                {
                    HelperClasses.TextHelper _tHelper = new HelperClasses.TextHelper(_item, _paperWidth, y, ev);
                    y = _tHelper.PrintItem();
                }
            }
        }
    }
}
