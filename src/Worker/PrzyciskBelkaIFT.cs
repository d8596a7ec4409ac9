/*
 * Adds a menu action on IFT1R declarations that opens the IFT print parameters through
 * ExportPrintTools.FunctionCommon. The action is visible only when IFT templates are enabled in
 * settings and the user is in the IFT1R declarations folder.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Types;
using System;
using Soneta.Deklaracje.PIT;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker;

[assembly: Worker(typeof(PrzyciskBelkaIFT), typeof(IFT1R))]

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    using _config;
    using _dodatek._licence;
    using Worker;
    public class PrzyciskBelkaIFT
    {
        /// <summary>
        /// Static, so it is shared by all instances; when true, WydrukNext skips signing.
        /// </summary>
        public static bool testFunction = false;

        [Context(Required = true)]
        public Context Context { get; set; }

        [Action("Wydruk IFT (Pridarex)",
            Mode = ActionMode.SingleSession | ActionMode.Progress | ActionMode.Text,
            Target = ActionTarget.Menu,
            Priority = 2001,
            Icon = ActionIcon.Print
            )]
        public object Test(Context context)
        {
            return ExportPrintTools.FunctionCommon(context, RodzajePrmsDeklaracje.IFT, testFunction);
        }

        public static bool IsVisibleTest(Context context)
        {
            var ustawienia = new UstawieniaEnova(context.Session);
            if (ustawienia.IFT.Szablon_Use)
            {
                var uiLocation = (UILocation)context[typeof(UILocation), false];
                // If there is no UI location the action is hidden. The folder path must match
                // exactly.
                return uiLocation == null ? false : uiLocation.FolderNormalizedPath == "KadryIPlace/DeklaracjePIT/IFT1R";
            }
            return false;
        }
    }
}
