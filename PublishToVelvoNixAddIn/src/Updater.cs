/*
 * Downloads version text from the update endpoint with a Timeout of 10000, and if it differs from
 * the add-in's DLL version, invokes showUpdateButton on the form's UI thread; any error is
 * silently ignored.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace PublishToVelvoNixAddIn
{
    public class Updater
    {
        public static void checkAndUpdate()
        {
            try
            {            	
				Encoding encoding = Encoding.ASCII;
				var webClient = new ExtendedWebClient { Timeout = 10000 };
				var response = encoding.GetString(webClient.DownloadData("https://www.velvonix.com/extensions/arcmap/version"));
                
                if (response != ArcMapApplication.DllVersion)
                {
                    ControlSync.Form.Invoke(new Action(ControlSync.Form.showUpdateButton));
                }
            }
            catch
            {
            }
        }
    }
}
