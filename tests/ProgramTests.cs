/*
 * Drives Main end to end through redirected console streams and checks each printed line in order.
 */
using System;
using System.IO;
using Xunit;

namespace DFU_Example.Tests
{
    [Collection("drive")]
    public class ProgramTests
    {
        [Fact]
        public void TypedCommandsPrintWhatHIDReturns()
        {
            StringWriter output = new StringWriter();
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            Console.SetIn(new StringReader("write ADC_D_BKGND 0 12\nread ADC_D_BKGND 0\nwrite ADC_D_BKGND_Y 0 500\nread ZADC_K_OFFSET 0\n"
                + "write ADC_D_OPTION 0 x\nread 8450 0\ndisconnect\nstatus\nwrite ADC_K_POSZ 0 7\n"));
            Console.SetOut(output);
            try
            {
                // Main is private, so it is reached through the assembly's entry point with an
                // empty argument array.
                typeof(HID).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }

            string formatError = Assert.Throws<FormatException>(() => Convert.ToUInt16("x")).Message;
            // disconnect prints nothing, so nine commands give eight lines. The expected format
            // message is taken from Convert.ToUInt16 itself rather than written out.
            Assert.Equal(new[] { "True", "12", "True", "USB HID Illigal data address", formatError, "USB HID Illigal data address", "False", "USB 통신 에러(연결안됨)" },
                output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
