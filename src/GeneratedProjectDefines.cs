/*
 * Supplies the default AppVersion that TelemetryProvider sends with each event.
 */
using System;

namespace CustomActionManaged
{
    public class GeneratedProjectDefines
    {
        public static String Changelist = "000000";
    }
}
