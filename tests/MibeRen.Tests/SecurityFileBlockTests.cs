using System.ComponentModel;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class SecurityFileBlockTests
{
    [Fact]
    public void ClassifiesNestedWindowsErrors()
    {
        // 0x800700E1 is ERROR_VIRUS_INFECTED (225) as an HRESULT.
        var blocked = new InvalidOperationException("outer", new IOException("virus", unchecked((int)0x800700E1)));
        var deleted = new IOException("outer", new Win32Exception(226));
        var elevation = new InvalidOperationException("outer", new Win32Exception(740));
        // 0x80070020 is a sharing violation.
        var ordinary = new IOException("outer", new IOException("in use", unchecked((int)0x80070020)));

        // Each check must look past the outer exception to its inner one.
        Assert.True(SecurityFileBlock.IsBlocked(blocked));
        Assert.True(SecurityFileBlock.IsBlocked(deleted));
        // Blocked and elevation-required are kept apart, so a blocked file never asks for
        // elevation.
        Assert.False(SecurityFileBlock.IsElevationRequired(blocked));
        Assert.True(SecurityFileBlock.IsElevationRequired(elevation));
        Assert.False(SecurityFileBlock.IsBlocked(elevation));
        Assert.False(SecurityFileBlock.IsBlocked(ordinary));
        Assert.False(SecurityFileBlock.IsElevationRequired(ordinary));
    }
}
