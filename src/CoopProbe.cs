using System.Collections;

namespace Breakwater;

/// <summary>AutoTest modes "coophost" and "coopguest".</summary>
public static class CoopProbe
{
    public static IEnumerator Host() { throw new NotImplementedException(); }
    public static IEnumerator Guest() { throw new NotImplementedException(); }
}
