using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Core.Execution;

/// <summary>
/// An early assignment: the fill it produces, together with the assignment notice on the same bar.
/// </summary>
public sealed record EarlyAssignment(Fill Fill, AssignmentNotice Notice);
