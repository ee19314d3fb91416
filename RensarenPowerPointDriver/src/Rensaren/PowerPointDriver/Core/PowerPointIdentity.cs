/*
 * Holds one shared DriverIdentity, built once, that lists this driver's three capabilities:
 * presentation read, image and edit.
 */
namespace Rensaren.PowerPointDriver.Core
{
    using Driver.Core;

    /// PowerPoint's answer about itself — the one everyone reads.
    public static class PowerPointIdentity
    {
        public static readonly DriverIdentity Driver = new DriverIdentity(
            "powerpoint-com", "presentation", "PowerPoint", "PPTFrameClass", "презентациями PowerPoint",
            new System.Collections.Generic.List<object> { "presentation.read", "presentation.image", "presentation.edit" });
    }
}
