/*
 * Hands out a new TomoReconProcessUnit as the ITomoRecon on every call.
 */
namespace TomoRecon
{
    public class TomoReconFactory
    {
        public static ITomoRecon getTomoReconInstance()
        {
            return new TomoReconProcessUnit();
        }
    }
}
