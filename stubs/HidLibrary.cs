// Stand-in for the HidLibrary package, which the NuGet registry does not serve here.
// UsbPortFinder.cs names the namespace with `using HidLibrary;` and calls nothing of it.
namespace HidLibrary
{
}
