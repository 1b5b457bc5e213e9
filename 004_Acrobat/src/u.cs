// The part's resources are hidden on purpose: this exists only so that the part builds, and decodes nothing.
using System;
using System.IO;

#pragma warning disable CS8981
internal static class u
{
    public static Stream ed(Stream stream)
        => throw new NotSupportedException("The hidden resources of this part are not decoded here.");
}
