/*
 * Declares three zero-based numbered enums for redirection mode, performance level and immersive
 * window size.
 */
namespace StatServer
{
    public enum redirectionmode
    {
         direct = 0,
         gatewayredirection = 1,
         farmredirection = 2,
         loadbalance = 3
    }

    public enum perfmode
    {
        high = 0,
        medium = 1,
        low = 2
    }

    public enum immersivemode
    {
        fullscreenall = 0,
        fullscreenprimary = 1,
        fullhdwindow = 2,
        halfhdwindow = 3,
        window = 4,
        tiny = 5
    }
}
