/*
 * Checks PcCheck.SameChannel, which decides from memory module locator strings whether the sticks
 * sit on one channel.
 */
using System.Text.Json;

namespace TellaNex.Tests;

public class PcCheckTests
{
    /// <summary>
    /// Each locator becomes a JSON element shaped like a memory module record, all with the same
    /// bank label.
    /// </summary>
    static List<JsonElement> Sticks(params string[] locators) =>
        locators.Select(l => JsonDocument.Parse(JsonSerializer.Serialize(new { DeviceLocator = l, BankLabel = "BANK 0" })).RootElement).ToList();

    [Fact]
    public void SameChannelReadsTheChannelBesideTheController()
    {
        Assert.False(PcCheck.SameChannel(Sticks("Controller0-ChannelA-DIMM0", "Controller0-ChannelB-DIMM0")));
        Assert.True(PcCheck.SameChannel(Sticks("Controller0-ChannelA-DIMM0", "Controller0-ChannelA-DIMM1")));
        // The same channel letter under two different controllers is not the same channel.
        Assert.False(PcCheck.SameChannel(Sticks("Controller0-ChannelA-DIMM0", "Controller1-ChannelA-DIMM0")));
        // Plain slot names such as DIMM_A1 and DIMM_A2 also count as one channel.
        Assert.True(PcCheck.SameChannel(Sticks("DIMM_A1", "DIMM_A2")));
    }
}
