/*
 * Runs a line-driven console front end over HID. It connects once before reading input, passes
 * each command to HID, prints what Read, Write or IsConnected return, and disconnects when input
 * ends. Any exception from parsing or from HID is caught for that line and printed as its message,
 * so one bad command never ends the loop.
 */
using System;

namespace DFU_Example
{
    class Program
    {
        // Reads one command a line from standard input until it ends:
        // read INDEX SUB, write INDEX SUB VALUE, connect, disconnect, status.
        static void Main(string[] args)
        {
            HID hid = new HID();
            hid.ConnectHID();

            String line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries lets runs of spaces separate words, and a blank line gives no
                // words and is skipped.
                String[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    switch (words[0])
                    {
                        case "read":
                            // Enum.Parse accepts a member name or a number, so read 8450 0 also
                            // reaches HID; a missing word throws, and only its message is printed.
                            Console.WriteLine(hid.Read((INDEX)Enum.Parse(typeof(INDEX), words[1]), Byte.Parse(words[2])));
                            break;
                        case "write":
                            Console.WriteLine(hid.Write((INDEX)Enum.Parse(typeof(INDEX), words[1]), Byte.Parse(words[2]), words[3]));
                            break;
                        case "connect":
                            hid.ConnectHID();
                            break;
                        case "disconnect":
                            hid.DisconnectHID();
                            break;
                        case "status":
                            Console.WriteLine(hid.IsConnected());
                            break;
                        default:
                            Console.WriteLine("Unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            hid.DisconnectHID();
        }
    }
}
