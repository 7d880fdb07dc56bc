/*
 * Checks that one JSON settings document supplies both the gateway connection and the market-data
 * line allowance, that a blank or empty document falls back to defaults, and that a port given as
 * a string is refused.
 */
using ElsaLor.Live.InteractiveBrokers;

namespace ElsaLor.Tests.LiveInteractiveBrokers;

public class IbkrSettingsTests
{
    [Fact]
    public void Connection_and_line_budget_come_from_the_settings_document()
    {
        const string json = """{"host":" CHANGE_ME ","port":4001,"clientId":9,"accountId":"DU123","marketDataLines":200}""";
        Assert.Equal(new IbkrConnectionOptions("127.0.0.1", 4001, 9, "DU123"), IbkrConnectionResolver.Resolve(json));
        Assert.Equal(200, IbkrLineBudget.ResolveAllowance(json));
        Assert.Equal(189, IbkrLineBudget.ForAllowance(200));

        Assert.Equal(new IbkrConnectionOptions("127.0.0.1", 4002, 1, null), IbkrConnectionResolver.Resolve(" "));
        Assert.Equal(IbkrLineBudget.DefaultAllowance, IbkrLineBudget.ResolveAllowance("{}"));
        Assert.Throws<ArgumentException>(() => IbkrConnectionResolver.Resolve("""{"port":"4002"}"""));
    }
}
