using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>ログイン要求</summary>
/// <param name="Username">ユーザー名</param>
/// <param name="Password">平文パスワード</param>
/// <param name="DeviceName">端末名（例: "キッチン iPad"）</param>
public sealed record LoginRequest(string Username, string Password, string DeviceName);

/// <summary>スタッフ情報</summary>
/// <param name="Id">スタッフID</param>
/// <param name="Username">ユーザー名</param>
/// <param name="DisplayName">表示名</param>
/// <param name="Role">ロール（owner/manager/staff）</param>
/// <param name="Permissions">付与権限キー一覧</param>
/// <param name="HasPin">PIN が設定済みかどうか</param>
public sealed record StaffDto(
    Guid Id,
    string Username,
    string DisplayName,
    string Role,
    IReadOnlyList<string> Permissions,
    bool HasPin = false);

/// <summary>ログイン応答</summary>
/// <param name="Token">Bearer トークン</param>
/// <param name="ExpiresAtUtc">期限</param>
/// <param name="Staff">ログインしたスタッフ</param>
/// <param name="Store">所属店舗（ヘッダ表示用）</param>
public sealed record LoginResponse(
    string Token,
    DateTime ExpiresAtUtc,
    StaffDto Staff,
    StoreInfoDto Store);
