/*
 * Runs an interactive OAuth2 authorization with a Chilkat OAuth2 object. StartAuth produces a URL,
 * OpenUrl opens it through the shell, and the method then polls AuthFlowState until the flow
 * finishes or about 30 seconds pass. The same object is returned only when the state is 3; states
 * 4 (denied), 5 (failed) and anything else are logged and give null.
 */
using Chilkat;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.Timers;

namespace MqMailCheck
{
    class Flow {
        public object GetFlow(OAuth2 oa2)
        {
            string sUrl = oa2.StartAuth();
            // A failed StartAuth is logged and gives null; no URL is opened and no polling runs.
            if (oa2.LastMethodSuccess != true)
            {
                MqEventLog.LogError("Error:" + oa2.LastErrorText);
                return null;
            }
            OpenUrl(sUrl);


            int ms = 0;
            // Polls in 100 ms steps, so at most 300 sleeps (30000 ms); a state still below 3 after
            // that falls through to the unexpected-state branch.
            while ((ms < 30000) && (oa2.AuthFlowState < 3))
            {
                oa2.SleepMs(100);
                ms = ms + 100;
            }

            if (oa2.AuthFlowState == 5)
            {
                MqEventLog.LogError("OAuth2 failed to complete.");
                System.Console.WriteLine("OAuth2 failed to complete.");
                return null;
            }

            if (oa2.AuthFlowState == 4)
            {
                MqEventLog.LogError("OAuth2 authorization was denied.");
                System.Console.WriteLine("OAuth2 authorization was denied.");
                return null;
            }

            if (oa2.AuthFlowState != 3)
            {
                MqEventLog.LogError("Unexpected AuthFlowState:" + Convert.ToString(oa2.AuthFlowState));
                System.Console.WriteLine("Unexpected AuthFlowState:" + Convert.ToString(oa2.AuthFlowState));
                return null;
            }

            return oa2;
        }

        public void OpenUrl(string url)
        {
            // UseShellExecute = true lets a URL open in the system's default handler instead of
            // being started as an executable.
            System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}
