/*
 * Service load states, numbered explicitly from 0 to 4.
 */
namespace PerfTuneServiceLayer {

    public enum ServiceStatus
    {
        None =0,
        Loaded =1,
        Loading =2,
        Failure = 3,
        NoAppMutex=4
    };
}
