using System.Collections;

namespace Breakwater;

/// <summary>AutoTest mode "lookprobe".</summary>
public static class LookProbe
{
    public static IEnumerator Run() { throw new NotImplementedException(); }
}
