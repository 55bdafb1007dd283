/*
 * Bundles a WaitCallback with a caller object and any number of extra module objects in one holder
 * with public fields.
 */
using System.Threading;

namespace Intel.Utilities
{
    public class WaitCallbackContext
    {
        public WaitCallback Callback;
        public object CallerContext;
        public object[] ModuleContext;

        public WaitCallbackContext(WaitCallback callback,
                                   object context,
                                   params object[] modulecontext)
        {
            Callback = callback;
            CallerContext = context;
            // When no extra arguments are given, params makes this an empty array, not null.
            ModuleContext = modulecontext;
        }

    }
}
