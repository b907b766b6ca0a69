// Stand-in for the Garmin FIT SDK: 003's Training.cs imports the namespace FitSDK and uses nothing
// from it, so the namespace only has to exist.
namespace FitSDK;

internal static class NamespaceMarker;
