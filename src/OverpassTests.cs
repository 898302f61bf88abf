using System.Collections;

namespace Breakwater;

/// <summary>AutoTest mode "overpass".</summary>
public static class OverpassTests
{
    public static IEnumerator Run() { throw new NotImplementedException(); }
}
