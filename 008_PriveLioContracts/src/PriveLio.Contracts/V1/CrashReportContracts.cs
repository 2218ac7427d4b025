using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>クラッシュ一件分（端末ローカルで集約済みのもの）</summary>
/// <param name="Fingerprint">同一問題のグルーピングキー</param>
/// <param name="ProblemKey">人間向けの問題名</param>
/// <param name="App">アプリ名（pos/office）</param>
/// <param name="AppVersion">アプリバージョン</param>
/// <param name="Os">OS名</param>
/// <param name="Runtime">ランタイム名</param>
/// <param name="Where">発生場所</param>
/// <param name="ExceptionType">例外型</param>
/// <param name="Message">例外メッセージ</param>
/// <param name="StackTrace">スタックトレース</param>
/// <param name="Count">集約されている発生回数</param>
/// <param name="FirstSeenAtUtc">初回発生日時</param>
/// <param name="LastSeenAtUtc">最終発生日時</param>
public sealed record CrashReportInput(
    string Fingerprint,
    string ProblemKey,
    string App,
    string AppVersion,
    string Os,
    string Runtime,
    string Where,
    string ExceptionType,
    string Message,
    string StackTrace,
    int Count,
    DateTime FirstSeenAtUtc,
    DateTime LastSeenAtUtc);

/// <summary>クラッシュ送信要求（バッチ）</summary>
/// <param name="Reports">送信する一覧</param>
public sealed record SubmitCrashReportsRequest(IReadOnlyList<CrashReportInput> Reports);

/// <summary>クラッシュ送信応答</summary>
/// <param name="Received">受信した件数</param>
public sealed record SubmitCrashReportsResponse(int Received);
