/*
 * Checks how LicenseApiParser turns license server bodies into results. Activation yields a flag,
 * an instance id and a message, validation yields a LicenseGrace outcome, and deactivation yields
 * a bool. Only correctly typed JSON values count; a string "true" is treated as a refusal.
 */
using System.Text.Json;
using PriveLix.Services;

namespace PriveLix.Tests;

public class LicenseApiParserTests
{
    [Theory]
    [InlineData("{\"activated\":true,\"instanceId\":\"inst-1\"}", "inst-1")]
    [InlineData("{\"activated\":true,\"instanceId\":42}", "")]
    public void ActivateSuccessKeepsOnlyAStringInstanceId(string body, string instanceId)
    {
        var result = LicenseApiParser.ParseActivate(body);
        Assert.True(result.Activated);
        Assert.Equal(instanceId, result.InstanceId);
    }

    [Theory]
    [InlineData("{\"error\":\"invalid_key\"}", "That key doesn't look right — check for typos.")]
    [InlineData("{\"error\":\"revoked\"}", "This key was refunded/revoked.")]
    [InlineData("{\"error\":\"limit_reached\"}", "This key is already active on 3 PCs. Deactivate one first.")]
    [InlineData("{\"activated\":\"true\",\"error\":\"server_busy\"}", "The license server rejected this key.")]
    public void ActivateRefusalMapsTheWireErrorToASentence(string body, string sentence)
    {
        var result = LicenseApiParser.ParseActivate(body);
        Assert.False(result.Activated);
        Assert.Equal(sentence, result.Message);
    }

    [Fact]
    public void ActivateThrowsOnANonObjectBody()
        => Assert.Throws<JsonException>(() => LicenseApiParser.ParseActivate("[\"activated\"]"));

    [Theory]
    [InlineData("{\"valid\":true}", LicenseGrace.ApiOutcome.Valid)]
    [InlineData("{\"valid\":false}", LicenseGrace.ApiOutcome.Invalid)]
    [InlineData("{\"status\":\"ok\"}", LicenseGrace.ApiOutcome.NetworkError)]
    [InlineData("{\"valid\":\"yes\"}", LicenseGrace.ApiOutcome.NetworkError)]
    [InlineData("<html>502</html>", LicenseGrace.ApiOutcome.NetworkError)]
    public void ValidateTrustsOnlyABooleanValid(string body, LicenseGrace.ApiOutcome expected)
        => Assert.Equal(expected, LicenseApiParser.ParseValidate(body));

    [Theory]
    [InlineData("{\"deactivated\":true}", true)]
    [InlineData("{\"deactivated\":\"true\"}", false)]
    [InlineData("not json", false)]
    public void DeactivateNeedsALiteralTrue(string body, bool expected)
        => Assert.Equal(expected, LicenseApiParser.ParseDeactivate(body));
}
