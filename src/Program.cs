/*
 * Opens a serial port on a thread-pool thread while the main thread reads console lines, and
 * prints whatever bytes arrive on the port as text. The static port field is shared by Main,
 * OpenPort and the receive handler.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace SerialPortDemo
{
    class Program
    {
        private static SerialPort _SerialPort = null;

        static void Main(string[] args)
        {
            string line;
            if (args.Length == 0)
            {
                // With no arguments, the program uses COM11 at 9600 baud.
                args = new string[] { "COM11", "9600" };
            }
            _SerialPort = new SerialPort(args[0], int.Parse(args.Length > 1 ? args[1] : "9600"), Parity.None, 8, StopBits.One);
            // The port raises DataReceived on a secondary thread, so received text can appear
            // among echoed console lines.
            _SerialPort.DataReceived += _SerialPort_DataReceived;
            // Opening on a pool thread lets the input loop start at once; OpenPort ignores its
            // argument and uses the field.
            ThreadPool.QueueUserWorkItem(OpenPort, _SerialPort);
            line = string.Empty;
            // An empty line, or null at end of input, ends the loop.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                Console.WriteLine(line);
                // "close" shuts the port but keeps the loop running, and nothing reopens it.
                if (line == "close")
                {
                    if (_SerialPort.IsOpen)
                    {
                        _SerialPort.Close();
                    }
                }
                else if (line == "quit")
                {
                    if (_SerialPort.IsOpen)
                    {
                        _SerialPort.Close();
                    }
                    break;
                }
            }
        }
        private static void OpenPort(object state)
        {
            try
            {
                if (!_SerialPort.IsOpen)
                {
                    _SerialPort.Open();
                }
            }
            catch (Exception ex)
            {
                // A missing or busy port is reported, and the input loop goes on.
                Console.WriteLine(ex.Message);
            }
        }
        private static void _SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The buffer is sized to the bytes already waiting, so one event may print only
                // part of a message.
                Byte[] receivedData = new Byte[_SerialPort.BytesToRead];
                _SerialPort.Read(receivedData, 0, receivedData.Length);
                String receivedText = Encoding.Default.GetString(receivedData);
                Console.WriteLine(receivedText);
            }
            catch (Exception ex)
            {
                // Read errors are printed instead of thrown, so they never leave the event thread.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
