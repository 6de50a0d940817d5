/*
 * Repeatedly prints a sample receipt loaded from a resource embedded in the assembly, using a page
 * width in millimetres given at construction. Each repetition calls the same Receipt instance and
 * sends a separate print job.
 */
using System.IO;
using System.Reflection;

namespace Printer.Simulators
{
    public class PrinterSimulator
    {      
        private int _pageWidth = 80; //milimeters by default 

        public PrinterSimulator(int pageWidthMM)
        {
            _pageWidth = pageWidthMM;
        }

        public void SimulateReceipts(int count)
        {
            //Generic Receipt
            Receipt _pReceipt = new Receipt();
            // Read once before the loop, so every job prints the same JSON.
            string _json = ReadFile("Receipt_Sim.json");
            for (int i = 0; i < count; i++)
            {
                _pReceipt.PrintGenericReceipt(_json,_pageWidth);
            }
        }

        public void SimulateTickets(int count)
        {
        }

        string ReadFile(string resourceName)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();            
            // The name is prefixed with Printer., so Receipt_Sim.json resolves to
            // Printer.Receipt_Sim.json.
            using (Stream _stream = _assembly.GetManifestResourceStream("Printer." + resourceName))
            using (StreamReader reader = new StreamReader(_stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
