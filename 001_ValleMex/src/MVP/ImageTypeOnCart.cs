/*
 * Numbers the cart image choices, system or device, plain or landing-page.
 */
namespace ValleMex.MVP
{
    public enum ImageTypeOnCart
    {
        SystemImage = 0,
        LandingPageSystemImage = 1,
        LandingPageDeviceImage = 2,
        DeviceImage = 3
    }
}
