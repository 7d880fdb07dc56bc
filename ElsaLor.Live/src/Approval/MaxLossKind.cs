namespace ElsaLor.Live.Approval;

/// <summary>Defined-risk losses are always bounded; naked short-call credit is reported explicitly.</summary>
public enum MaxLossKind { Bounded, Unlimited, NotCalculated }

/// <summary>The basis over which a net limit or loss is expressed.</summary>
public enum PriceBasis { Limit, StopTrigger }
