using System;
using System.Text;

namespace PushServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // gb2312 answers need the code-page encodings; the log goes to the console
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));

            new PushServer(Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ServerPort"])).startService();
        }
    }
}
