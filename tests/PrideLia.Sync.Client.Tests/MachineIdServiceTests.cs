using PrideLia.Sync.Client.Services;

namespace PrideLia.Sync.Client.Tests;

public class MachineIdServiceTests
{
    [Fact]
    public void MachineIdIsStableAcrossInstancesWithVersionAndVariantBits()
    {
        var first = new MachineIdService().GetMachineId();
        var second = new MachineIdService().GetMachineId();

        Assert.Equal(first, second);
        var bytes = Guid.Parse(first).ToByteArray();
        Assert.Equal(0x40, bytes[6] & 0xF0);
        Assert.Equal(0x80, bytes[8] & 0xC0);
    }
}
