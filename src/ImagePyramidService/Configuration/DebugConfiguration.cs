/*
 * Settings object with one flag, DebugPyramids, false by default.
 */
namespace Rendario.PyramidService.Service.Configuration
{
    public class DebugConfiguration
    {
        public bool DebugPyramids { get; set; }
    }
}
