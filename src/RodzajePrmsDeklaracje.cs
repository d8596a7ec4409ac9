/*
 * Names the three declaration kinds; each menu action passes one to the print export.
 */
namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek
{
    public enum RodzajePrmsDeklaracje
    {
        PIT = 0,
        IMIR = 1,
        IFT = 2
    }
}
