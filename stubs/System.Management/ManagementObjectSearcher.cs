// Stand-in for Windows's System.Management (WMI); see stubs/README in the project README.
namespace System.Management {
    public class ManagementObjectSearcher {
    }
}
