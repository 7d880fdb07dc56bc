/*
 * Three history source options; None, having value zero, is the default.
 */
namespace ElsaLor.Core.Strategies;

public enum HistorySource { None, Feed, Ibkr }
