namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// IBKRのAPIの `IBApi.Position` 型を抽象化したものです。
/// </summary>
/// <param name="Account">複合口座または集約の場合の基礎となる部分口座のアカウント識別子。</param>
/// <param name="ConId">証券の一意の IB コントラクト識別子。</param>
/// <param name="SecType">セキュリティタイプ（例: CMDTY）</param>
/// <param name="Symbol">ティッカーシンボル</param>
/// <param name="TradingClass">リクエストされたコントラクトの尻尾のない取引クラス。</param>
/// <param name="LastTradeDate">オプション契約の有効期間 (yyyyMMdd 形式)</param>
/// <param name="Strike">行使価格</param>
/// <param name="Right">オプションの権利 (P=プット、C=コール)</param>
/// <param name="Currency">含み損益とコストが計算される通貨</param>
/// <param name="Quantity">指定した口座および契約の現在のポジション。</param>
/// <param name="AvgCost">平均取得コスト。純清算の場合 - 現在価格。</param>
public sealed record PositionInfo(string Account, int ConId, string SecType, string Symbol, string TradingClass, string LastTradeDate, double Strike, string Right, string Currency, decimal Quantity, double AvgCost);
