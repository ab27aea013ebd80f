/*
 * Wraps one System.IO.Ports.SerialPort in a read-write property with no added behavior.
 */
using System.IO.Ports;

namespace DorriRa.Models
{
    public class SerialPortHandlerModel
    {
        private SerialPort serialPort;
        public SerialPort SerialPort
        {
            get { return serialPort; }
            set { serialPort = value; }
        }
    }
}
