/*
 * Adds a menu action on RMUA declarations that opens the IMIR print parameters through
 * ExportPrintTools.FunctionCommon. The action is visible only when IMIR templates are enabled and
 * the current folder is the ZUS IMIR list.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Types;
using System;
using Soneta.Deklaracje.ZUS;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker;

[assembly: Worker(typeof(PrzyciskBelkaIMIR), typeof(RMUA))]

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    using _config;
    using _dodatek._licence;
    using Worker;
    public class PrzyciskBelkaIMIR
    {
        /// <summary>
        /// Static, so it is shared by all instances; when true, WydrukNext skips signing.
        /// </summary>
        public static bool testFunction = false;

        [Context(Required = true)]
        public Context Context { get; set; }

        [Action("Wydruk IMIR (Pridarex)",
            Mode = ActionMode.SingleSession | ActionMode.Progress | ActionMode.Text,
            Target = ActionTarget.Menu,
            Priority = 2001,
            Icon = ActionIcon.Print
            )]
        public object Test(Context context)
        {
            return ExportPrintTools.FunctionCommon(context, RodzajePrmsDeklaracje.IMIR, testFunction);
        }

        public static bool IsVisibleTest(Context context)
        {
            var ustawienia = new UstawieniaEnova(context.Session);
            if(ustawienia.IMIR.Szablon_Use)
            {
                var uiLocation = (UILocation)context[typeof(UILocation), false];
                // If there is no UI location the action is hidden. The folder path must match
                // exactly.
                return uiLocation == null ? false : uiLocation.FolderNormalizedPath == "KadryIPlace/DeklaracjeZUS/IMIR";
            }
            return false;
        }
    }
}
