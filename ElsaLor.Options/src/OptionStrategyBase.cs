using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// The base of every option strategy: the lifecycle of <see cref="StrategyBase{TContext}"/> with an
/// <see cref="IOptionContext"/>, plus what the strategy declares before the run starts.
/// </summary>
public abstract class OptionStrategyBase : StrategyBase<IOptionContext>
{
    /// <summary>
    /// The envelope: the widest set of contracts the run may ever touch. It must name its roots
    /// and a DTE ceiling.
    /// </summary>
    public abstract OptionSelector DefineUniverse();

    /// <summary>
    /// What streams from the start, inside <paramref name="universe"/>. Null streams nothing up
    /// front: the strategy reads the chain and subscribes as it goes.
    /// </summary>
    public virtual OptionSelector? DefineBand(OptionSelector universe) => null;

    /// <summary>The option data beyond quotes the strategy needs; none unless declared.</summary>
    public virtual OptionDataSpec DefineOptionData() => OptionDataSpec.None;
}
