/*
 * Reads a generic option strategy from JSON: FromJson maps each discriminated object to its record
 * type, and Validate then checks the parsed result, gathering every problem into one
 * ArgumentException message. The full document combines an entry schedule, a signal condition, an
 * event-day rule, and a put spread with delta and wing leg selection plus its limit, sizing and
 * exit settings.
 */
using System.Text.Json;
using ElsaLor.Strategies.Generic;

namespace ElsaLor.Tests.Strategies;

public class GenericStrategyConfigTests
{
    // Discriminators are written last on purpose: a host may not write them first.
    const string Full = """
        {
          "universe": { "roots": ["spxw"], "dteMin": 0, "dteMax": 7 },
          "band": { "aroundSpotPct": 2 },
          "entry": {
            "timesEt": ["10:00", "14:30"],
            "when": { "all": [ { "left": { "period": 14, "src": "rsi" }, "op": "below", "right": { "value": 70, "src": "const" } } ] },
            "eventDays": { "mode": "skip", "kinds": ["fomc"] },
            "mode": "schedule"
          },
          "groups": [ {
            "name": "put spread",
            "legs": [
              { "side": "sell", "right": "put", "select": { "target": -0.2, "by": "delta" } },
              { "side": "buy", "right": "put", "select": { "offsetPoints": [-25, -30], "by": "wing" } }
            ],
            "entryLimit": { "minCredit": 0.5, "kind": "natural" },
            "sizing": { "pct": 0.02, "max": 5, "mode": "pctOfNetLiq" },
            "stopLoss": { "multiple": 2, "kind": "stop" },
            "profitTarget": { "value": 0.5, "kind": "fraction" },
            "timeExit": { "dte": 0, "et": "15:45", "kind": "closeAtDte" },
            "eventExit": { "kinds": ["cpi"], "minutesBefore": 30 }
          } ]
        }
        """;

    /// <summary>
    /// Parses the text and hands only the root element to FromJson.
    /// </summary>
    static GenericStrategyConfig Parse(string json) =>
        GenericStrategyConfig.FromJson(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void A_full_settings_document_reads_every_discriminated_record_and_validates()
    {
        var config = Parse(Full);

        // Validate returns without throwing on the full document.
        config.Validate();
        Assert.Equal((0, 7), (config.Universe.DteMin, config.Universe.DteMax));
        var entry = Assert.IsType<ScheduleEntry>(config.Entry);
        Assert.Equal(["10:00", "14:30"], entry.TimesEt);
        Assert.IsType<RsiOperand>(entry.When.All[0].Left);
        var group = Assert.Single(config.Groups);
        Assert.Equal(-0.2, Assert.IsType<DeltaSelect>(group.Legs[0].Select).Target);
        Assert.Equal([-25m, -30m], Assert.IsType<WingSelect>(group.Legs[1].Select).OffsetPoints);
        Assert.Equal(0.5m, Assert.IsType<NaturalCreditLimit>(group.EntryLimit).MinCredit);
        Assert.Equal(5, Assert.IsType<PctOfNetLiq>(group.Sizing).Max);
        Assert.IsType<CreditStop>(group.StopLoss);
        Assert.IsType<FractionTarget>(group.ProfitTarget);
        Assert.IsType<CloseAtDte>(group.TimeExit);
        // The document names event kinds in both the entry's event-day rule and the group's event
        // exit.
        Assert.True(config.UsesEconomicEvents);
    }

    [Fact]
    public void Missing_settings_and_an_unknown_discriminator_are_refused_as_bad_input()
    {
        // Null settings throw ArgumentException, the same type as malformed content.
        Assert.Throws<ArgumentException>(() => GenericStrategyConfig.FromJson(null));
        Assert.Throws<ArgumentException>(() => Parse(Full.Replace("\"schedule\"", "\"sometimes\"")));
        // Removing the entry limit's kind leaves that object without a discriminator, which is
        // also refused.
        Assert.Throws<ArgumentException>(() => Parse(Full.Replace(", \"kind\": \"natural\"", "")));
    }

    [Fact]
    public void Validate_lists_every_error_at_once()
    {
        // Each replacement plants its own errors: empty roots with no day range, an unaccepted
        // time string, the wing leg turned into a second sell with one offset, and an unknown
        // event kind.
        var bad = Full
            .Replace("\"roots\": [\"spxw\"], \"dteMin\": 0, \"dteMax\": 7", "\"roots\": []")
            .Replace("\"10:00\"", "\"9:30\"")
            .Replace("{ \"side\": \"buy\", \"right\": \"put\", \"select\": { \"offsetPoints\": [-25, -30], \"by\": \"wing\" } }",
                "{ \"side\": \"sell\", \"right\": \"put\", \"select\": { \"offsetPoints\": [-25], \"by\": \"wing\" } }")
            .Replace("\"kinds\": [\"cpi\"]", "\"kinds\": [\"gdp\"]");

        // The lambda both parses and validates, and the message it throws must contain every error
        // asserted below.
        var error = Assert.Throws<ArgumentException>(() => Parse(bad).Validate());

        Assert.Contains("universe.roots:", error.Message);
        Assert.Contains("universe: give either 'dte'", error.Message);
        Assert.Contains("entry.timesEt[0]: '9:30'", error.Message);
        Assert.Contains("groups[0].legs[1].select: 'wing' selects a buy leg only.", error.Message);
        // Turning the buy wing into a sell leaves two sell puts, and with no bought leg left the
        // sizing rule fails as well.
        Assert.Contains("groups[0].legs: the put side needs exactly one sell leg (got 2).", error.Message);
        Assert.Contains("groups[0].sizing: 'pctOfNetLiq' needs a bought leg", error.Message);
        Assert.Contains("groups[0].eventExit.kinds[0]: 'gdp'", error.Message);
    }
}
