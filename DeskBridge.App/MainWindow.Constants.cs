/*
 * Holds fixed values for MainWindow: three feature switches, an edition name, a minimum peer app
 * version, a JPEG encoder, a default hotkey, a set of timing spans, four placement names and a UI
 * translation table. Every member is static and assigned once when the type initializes, so the
 * values are the same for every window. Except for the encoder lookup, each value is built from
 * literal numbers or strings. Within this file the initializers run from top to bottom. Their
 * order relative to static fields in other partial files of MainWindow is unspecified, so none of
 * these initializers should read such fields.
 */
using System.Diagnostics;
using System.Buffers;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeskBridge.Core;
using DeskBridge.Input;
using DeskBridge.Network;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using WinImage = System.Windows.Controls.Image;

namespace DeskBridge.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 defines HWND_MESSAGE as (HWND)-3. Passing it as the parent to CreateWindowEx creates a
    /// message-only window that is never shown and receives no broadcast messages. IntPtr(-3)
    /// sign-extends correctly in both 32-bit and 64-bit processes. The attribute only silences the
    /// naming-style analyzer for this field.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "Win32のHWND_MESSAGE=-3")]
    private static readonly IntPtr HwndMessage = new(-3);
    /// <summary>
    /// The three switches are static readonly rather than const. They are read at run time, and
    /// they cannot appear where C# requires a constant expression, such as a case label or an
    /// attribute argument.
    /// </summary>
    private static readonly bool RemoteInputSharingEnabled = true;
    /// <summary>
    /// Its value is fixed at initialization. The translation table below carries text for a
    /// restricted edition (no file or folder sharing, no administrator request, pairing required)
    /// whatever this flag holds.
    /// </summary>
    private static readonly bool WorkLiteEdition = false;
    /// <summary>
    /// Only the literal true is assigned here. Nothing in this file ties it to WorkLiteEdition, so
    /// editing one flag leaves the other unchanged.
    /// </summary>
    private static readonly bool ClipboardFileSharingEnabled = true;
    /// <summary>
    /// This literal is not one of the UiTranslations keys, so looking it up in any culture's table
    /// finds no entry.
    /// </summary>
    private static readonly string ProductEditionName = "DeskBridge Home";
    private static readonly Version MinimumRemoteScreenAppVersion = new(1, 0, 150);
    /// <summary>
    /// Enumerates the GDI+ encoders once, during static initialization, and takes the first one
    /// whose MIME type equals image/jpeg, ignoring case. FirstOrDefault yields null when nothing
    /// matches, which is why the field is nullable, so each use has to handle null. An exception
    /// thrown here surfaces as a TypeInitializationException the first time MainWindow is touched.
    /// </summary>
    private static readonly ImageCodecInfo? RemoteScreenJpegCodec = ImageCodecInfo.GetImageEncoders()
        .FirstOrDefault(encoder => string.Equals(encoder.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The first two flags are set and the last two are clear. 0x42 is 66, the code of uppercase
    /// 'B'. Windows virtual-key codes for letter keys equal their uppercase ASCII codes.
    /// </summary>
    private static readonly HotkeyDefinition DefaultSwitchToggleHotkey = new(true, true, false, false, 0x42); // Ctrl+Alt+B
    /// <summary>
    /// Five seconds, exactly half of InputTouchInterval (10 s).
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Three seconds. Forty of these intervals fit inside AutoConnectFailureCooldown (120 s / 3 s =
    /// 40).
    /// </summary>
    private static readonly TimeSpan AutoConnectRetryInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Two minutes, or 120 s, which equals 24 KeepAliveInterval spans of 5 s.
    /// </summary>
    private static readonly TimeSpan AutoConnectFailureCooldown = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Ten seconds, the same span as RemoteReturnRequestFreshWindow and
    /// RemoteHostInputStatusCacheDuration. The three are separate fields, so changing one leaves
    /// the others as they are.
    /// </summary>
    private static readonly TimeSpan InputTouchInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 33 ms gives about 30 polls per second (1000 / 33 ≈ 30.3). One period is roughly two frames
    /// at 60 Hz, which are 16.7 ms each.
    /// </summary>
    private static readonly TimeSpan EdgeSwitchPollInterval = TimeSpan.FromMilliseconds(33);
    /// <summary>
    /// One millisecond is 10,000 TimeSpan ticks of 100 ns each, and half of
    /// RemoteMouseMoveMinSendInterval. Spans this short sit below the default Windows timer
    /// resolution of about 15.6 ms. A sleep or delay of this length therefore generally waits
    /// longer than requested.
    /// </summary>
    private static readonly TimeSpan RemoteMouseMoveCoalesceDelay = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// A 2 ms spacing between sends corresponds to at most 500 sends per second (1000 / 2).
    /// </summary>
    private static readonly TimeSpan RemoteMouseMoveMinSendInterval = TimeSpan.FromMilliseconds(2);
    /// <summary>
    /// Three seconds, one twentieth of PairingConnectionVerificationTimeout. It is also equal to
    /// AutoConnectRetryInterval.
    /// </summary>
    private static readonly TimeSpan ConnectionVerificationTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Sixty seconds, twenty times ConnectionVerificationTimeout.
    /// </summary>
    private static readonly TimeSpan PairingConnectionVerificationTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// 450 ms, which is 250 ms shorter than ReturnRequestCooldown and equal to
    /// ClipboardTransferInputIdleDelay.
    /// </summary>
    private static readonly TimeSpan RemoteReturnGracePeriod = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// 700 ms, about 1.56 times RemoteReturnGracePeriod (700 / 450).
    /// </summary>
    private static readonly TimeSpan ReturnRequestCooldown = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// Two seconds, less than half of RemoteInputWarmUpCooldown (5 s).
    /// </summary>
    private static readonly TimeSpan RemoteInputIdleWarmUpThreshold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Five seconds, equal to KeepAliveInterval.
    /// </summary>
    private static readonly TimeSpan RemoteInputWarmUpCooldown = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 750 ms, the same span as RemoteInputSendTimeout, though kept in a separate field.
    /// </summary>
    private static readonly TimeSpan IncomingRemoteInputSuppressWindow = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// 120 ms. Only EdgeSwitchPollInterval, the two mouse-move spans, RemoteSwitchEnterSendWait and
    /// RemoteSwitchEnterWarmUpWindow are shorter in this file.
    /// </summary>
    private static readonly TimeSpan IncomingRemoteCtrlStateFreshWindow = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Ten seconds. RemoteReturnRequestClockSkewTolerance (30 s) is three times this freshness
    /// window.
    /// </summary>
    private static readonly TimeSpan RemoteReturnRequestFreshWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Half a minute. TimeSpan.FromSeconds takes a double, and a whole number of seconds like this
    /// converts exactly, here to 300,000,000 ticks.
    /// </summary>
    private static readonly TimeSpan RemoteReturnRequestClockSkewTolerance = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 750 ms, which is 1.25 s shorter than RemoteControlSendTimeout.
    /// </summary>
    private static readonly TimeSpan RemoteInputSendTimeout = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Two seconds, under half of RemoteScreenRequestFrameSendTimeout (5 s).
    /// </summary>
    private static readonly TimeSpan RemoteControlSendTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// 1500 ms, or 1.5 s. Writing it as FromSeconds(1.5) would give the same 15,000,000 ticks.
    /// </summary>
    private static readonly TimeSpan RemoteScreenStreamFrameSendTimeout = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Five seconds, a little over three times RemoteScreenStreamFrameSendTimeout (5 / 1.5 ≈ 3.3).
    /// </summary>
    private static readonly TimeSpan RemoteScreenRequestFrameSendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Fifteen seconds. Forty of these fit in IncomingClipboardTransferTimeout (600 s / 15 s = 40).
    /// </summary>
    private static readonly TimeSpan ClipboardPacketSendTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Ten minutes, or 600 s, the longest span in this file.
    /// </summary>
    private static readonly TimeSpan IncomingClipboardTransferTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// 25 ms, which falls inside RemoteSwitchEnterWarmUpWindow (80 ms) and leaves 55 ms of that
    /// window after it.
    /// </summary>
    private static readonly TimeSpan RemoteSwitchEnterSendWait = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan RemoteSwitchEnterWarmUpWindow = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// 900 ms, twice ClipboardTransferInputIdleDelay (450 ms).
    /// </summary>
    private static readonly TimeSpan ClipboardSyncAfterRemoteSwitchDelay = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// 350 ms, 100 ms shorter than ClipboardTransferInputIdleDelay.
    /// </summary>
    private static readonly TimeSpan ClipboardSyncInputIdleDelay = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// 450 ms. ClipboardTransferInputIdleMaxWait (3 s) spans about 6.7 of these delays (3000 /
    /// 450).
    /// </summary>
    private static readonly TimeSpan ClipboardTransferInputIdleDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Three seconds, equal to ConnectionVerificationTimeout and AutoConnectRetryInterval.
    /// </summary>
    private static readonly TimeSpan ClipboardTransferInputIdleMaxWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// 250 ms corresponds to at most four updates per second (1000 / 250).
    /// </summary>
    private static readonly TimeSpan ClipboardTransferStatusMinUpdateInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Six seconds, which is 24 times ClipboardTransferStatusMinUpdateInterval (6000 / 250).
    /// </summary>
    private static readonly TimeSpan ClipboardTransferStatusTerminalHideDelay = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Thirty seconds, equal to RemoteReturnRequestClockSkewTolerance. At this spacing, at most two
    /// entries fit in one minute.
    /// </summary>
    private static readonly TimeSpan ClipboardWarningLogInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Four names in the order Right, Left, Top, Bottom, so index 0 is Right and index 3 is Bottom.
    /// They match, character for character, the en-US values for 右側, 左側, 上側 and 下側. Default string
    /// equality is ordinal and case-sensitive, so "right" would not equal "Right". As a get-only
    /// static auto-property, it is set once during type initialization and cannot be reassigned.
    /// </summary>
    private static IReadOnlyList<string> FlowPlacements { get; } = ["Right", "Left", "Top", "Bottom"];
    /// <summary>
    /// Outer keys are culture names compared with OrdinalIgnoreCase, so "en-us" finds the en-US
    /// table. Inner keys are the Japanese UI strings compared with Ordinal, so they need identical
    /// code points, including full-width ｜ and ＞, edge spaces and \n\n. Indexer-style initializers
    /// assign in order, so a repeated key such as 更新 keeps its last value (更新, not 刷新, in zh-CN)
    /// without throwing. The key sets differ: 役割 exists only in en-US, so the Dictionary indexer
    /// throws KeyNotFoundException for it elsewhere, while TryGetValue returns false. Translations
    /// keep {0} and {1} for string.Format.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> UiTranslations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["en-US"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["会社PC向け制限版"] = "Work Lite restricted edition",
                ["ファイル・フォルダ共有なし / 管理者権限なし / ペアリング必須"] =
                    "No file or folder sharing / no administrator requirement / pairing required",
                ["テキストと画像だけを共有します。ファイル・フォルダは共有しません。"] =
                    "Shares text and images only. Files and folders are not shared.",
                ["Work Liteでは管理者権限を要求しません。"] =
                    "Work Lite does not request administrator privileges.",
                ["ファイル・フォルダ共有はこの版では無効です。"] =
                    "File and folder sharing is disabled in this edition.",
                ["暗号化前の保存済み接続先を削除しました。再ペアリングしてください。"] =
                    "Removed saved peers from before encryption was enabled. Pair again.",
                ["Work Liteの接続先固定により、"] =
                    "Work Lite fixed-peer mode: waiting for ",
                [" からの接続を待ちます。"] = " to connect.",
                ["管理者権限のアプリや一部のフルスクリーンアプリを操作する時に使います。"] =
                    "Use this when controlling administrator apps or some fullscreen apps.",
                ["管理者権限で実行中"] = "Running as administrator",
                ["通常権限で実行中"] = "Running as standard user",
                ["PC間のマウス・キーボード共有"] = "Mouse and keyboard sharing between PCs",
                ["ゲームモード"] = "Game mode",
                ["通常動作"] = "Normal",
                ["共有停止"] = "Sharing stopped",
                ["ショートカット"] = "Shortcut",
                ["現在の状態"] = "Status",
                ["読み込み中..."] = "Loading...",
                ["設定"] = "Settings",
                ["ログ"] = "Log",
                ["表示"] = "Show",
                ["終了"] = "Exit",
                ["ヘルプ"] = "Help",
                ["アプリ"] = "App",
                ["アプリ設定"] = "App settings",
                ["接続先PCカードをドラッグして、実際の画面位置に合わせます。"] =
                    "Drag the PC card to match the real screen position.",
                ["メインPCを中心に、全PCで同じ画面配置を共有します。"] =
                    "Share one layout across PCs, centered on the main PC.",
                ["選択中のPC"] = "Selected PC",
                ["メインPC"] = "Main PC",
                ["表示名"] = "Display name",
                ["メインPCにする"] = "Set as main PC",
                ["カードを選択してから名前やメインPCを変更します。"] =
                    "Select a card, then edit its name or main PC setting.",
                ["このコンピューター"] = "This computer",
                ["接続先PC"] = "Peer PC",
                ["手動接続先"] = "Manual peer",
                ["未接続"] = "Disconnected",
                ["接続中"] = "Connected",
                ["右側"] = "Right",
                ["左側"] = "Left",
                ["上側"] = "Top",
                ["下側"] = "Bottom",
                ["ローカルネットワーク内で通信しています"] = "Communicating on the local network",
                ["｜ペアリング有効"] = "| Pairing enabled",
                ["通信ログを開く ＞"] = "Open communication log >",
                ["リモート画面接続"] = "Connect remote screen",
                ["更新"] = "Refresh",
                ["画面を取得しています..."] = "Getting screen...",
                ["画面取得を再試行しています..."] = "Retrying screen capture...",
                ["相手PCの6桁コード"] = "Peer 6-digit code",
                ["初回ペアリング"] = "First pairing",
                ["ペアリング済み"] = "Paired",
                ["信頼済みPCがありません。接続すると相手PCに確認画面を表示します。"] =
                    "No trusted PCs yet. A confirmation window will appear on the peer PC when connecting.",
                ["信頼済みPCとは次回から自動接続できます。"] =
                    "Trusted PCs can auto-connect next time.",
                ["このPCのコード"] = "This PC's code",
                ["このコードは自動生成されます。相手PCから接続する時は相手側で入力します。"] =
                    "This code is generated automatically. Enter it on the other PC when the other PC connects here.",
                ["こちらから接続する時は、相手PCに表示された6桁コードを入力してください。"] =
                    "When connecting from this PC, enter the 6-digit code shown on the other PC.",
                ["未承認PCに接続すると、相手PCに6桁コード付きの確認画面を表示します。"] =
                    "When connecting to an unapproved PC, a confirmation with a 6-digit code appears on the peer PC.",
                ["接続すると相手PCに確認画面を表示します。"] =
                    "A confirmation appears on the peer PC when connecting.",
                ["承認されると、次回から自動接続できます。"] =
                    "After approval, it can auto-connect next time.",
                ["承認後は自動接続できます。"] = "After approval, auto-connect is available.",
                ["接続時に6桁確認コードを自動生成します。"] =
                    "A 6-digit confirmation code is generated automatically when connecting.",
                ["ペアリング確認"] = "Pairing confirmation",
                ["{0} から接続要求があります。\n\n確認コード: {1}\n\nこのPCを信頼して接続しますか？"] =
                    "{0} wants to connect.\n\nConfirmation code: {1}\n\nTrust this PC and connect?",
                ["{0} から接続要求があります。"] = "{0} wants to connect.",
                ["{0}:{1} へ接続しています。"] = "Connecting to {0}:{1}.",
                ["接続元PCに表示されている番号と一致することを確認してください。"] =
                    "Confirm that this code matches the code shown on the connecting PC.",
                ["この番号が接続先PCの確認画面に表示されます。"] =
                    "This code will appear on the peer PC confirmation window.",
                ["接続先PCで同じ番号を確認して承認してください。"] =
                    "Check the same code on the peer PC, then approve it there.",
                ["このPCを信頼済みとして登録し、次回から自動接続を許可します。"] =
                    "This PC will be trusted and allowed to auto-connect next time.",
                ["確認コード"] = "Confirmation code",
                ["承認して接続"] = "Approve and connect",
                ["承認待ち"] = "Waiting for approval",
                ["拒否"] = "Reject",
                ["閉じる"] = "Close",
                ["接続先"] = "Peers",
                ["同じアプリを起動しているPCを自動で探します。"] =
                    "Automatically finds PCs running this app.",
                ["まだPCが見つかっていません。"] = "No PCs found yet.",
                ["このPCを使う"] = "Use this PC",
                ["再探索"] = "Scan again",
                ["手動接続"] = "Manual connection",
                ["接続先IP"] = "Peer IP",
                ["ポート"] = "Port",
                ["接続"] = "Connect",
                ["切断"] = "Disconnect",
                ["自動待受中"] = "Auto waiting",
                ["このPC"] = "This PC",
                ["PC名"] = "PC name",
                ["このPCのIP"] = "This PC IP",
                ["デバイスID"] = "Device ID",
                ["待受ポート"] = "Listening port",
                ["IPを取得できません"] = "IP unavailable",
                ["表示言語"] = "Display language",
                ["役割"] = "Role",
                ["自動接続"] = "Auto connect",
                ["自動待受"] = "Auto wait",
                ["接続先は右側"] = "Peer is right",
                ["接続先は左側"] = "Peer is left",
                ["接続先は上側"] = "Peer is above",
                ["接続先は下側"] = "Peer is below",
                ["共有"] = "Sharing",
                ["キーボード・マウス共有"] = "Keyboard and mouse sharing",
                ["クリップボード共有"] = "Clipboard sharing",
                ["テキスト・画像・ファイル・フォルダを共有します。"] =
                    "Shares text, images, files, and folders.",
                ["切替ショートカットを有効化"] = "Enable switch shortcut",
                ["相手PCへ移動 / Localへ戻る"] = "Move to peer / return to Local",
                ["安全"] = "Safety",
                ["接続グループ名"] = "Connection group name",
                ["グループ共有コード"] = "Group sharing code",
                ["コードを作る"] = "Generate code",
                ["同じグループ名と共有コードのPCだけを表示・接続します。変更すると現在のペアリングとFlow配置をリセットします。"] =
                    "Only PCs with the same group name and sharing code are shown and connected. Changing them resets current pairings and the Flow layout.",
                ["Ctrlを押している時だけ画面端でFlow切替"] =
                    "Switch at screen edge only while Ctrl is held",
                ["ゲームモード（共有を完全停止）"] = "Game mode (fully stop sharing)",
                ["ゲームモードON中は共有・Flow切替・クリップボード共有を停止します。"] =
                    "Game mode stops sharing, Flow switching, and clipboard sharing.",
                ["設定を保存"] = "Save settings",
                ["常駐"] = "Background",
                ["Windows起動時にDeskBridgeを起動"] = "Start DeskBridge with Windows",
                ["閉じるボタンでトレイに格納"] = "Close button minimizes to tray",
                ["販売版では初回セットアップで選べる項目です。"] =
                    "This will be selectable during first setup in the retail build.",
                ["ライセンス"] = "License",
                ["試用期間"] = "Trial",
                ["ライセンスキー"] = "License key",
                ["認証を反映"] = "Apply license",
                ["診断"] = "Diagnostics",
                ["ログと環境情報だけをまとめます。入力内容やクリップボード本文は含めません。"] =
                    "Packages logs and environment details only. Input content and clipboard content are not included.",
                ["診断パッケージ作成"] = "Create diagnostics package",
                ["診断フォルダを開けませんでした"] = "Could not open diagnostics folder",
                ["診断パッケージを作成できませんでした"] = "Could not create diagnostics package",
                ["ペアリング"] = "Pairing",
                ["このPCの6桁コード"] = "This PC's 6-digit code",
                ["更新"] = "Refresh",
                ["相手PCへ初回接続する時は、このコードを相手側で入力します。"] =
                    "Enter this code on the other PC when connecting for the first time.",
                ["未承認PCからの共有を拒否"] = "Reject sharing from unapproved PCs",
                ["信頼済みPC"] = "Trusted PCs",
                ["まだ信頼済みPCはありません。"] = "No trusted PCs yet.",
                ["信頼を解除"] = "Remove trust",
                ["保存済み接続先"] = "Saved peers",
                ["一度接続したPCは次回から自動接続します。"] =
                    "PCs you connect once can auto-connect next time.",
                ["まだ保存済み接続先はありません。"] = "No saved peers yet.",
                ["削除"] = "Delete",
                ["接続中（ゲームモード停止）"] = "Connected (game mode stopped)",
                ["未接続（ゲームモード）"] = "Disconnected (game mode)",
                ["試用期限切れ"] = "Trial expired",
                ["イベントログ"] = "Event log",
            },
            ["ko-KR"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["会社PC向け制限版"] = "회사 PC용 제한 버전",
                ["ファイル・フォルダ共有なし / 管理者権限なし / ペアリング必須"] =
                    "파일 및 폴더 공유 없음 / 관리자 권한 없음 / 페어링 필수",
                ["テキストと画像だけを共有します。ファイル・フォルダは共有しません。"] =
                    "텍스트와 이미지만 공유합니다. 파일 및 폴더는 공유하지 않습니다.",
                ["Work Liteでは管理者権限を要求しません。"] =
                    "Work Lite는 관리자 권한을 요구하지 않습니다.",
                ["ファイル・フォルダ共有はこの版では無効です。"] =
                    "이 버전에서는 파일 및 폴더 공유가 비활성화되어 있습니다.",
                ["暗号化前の保存済み接続先を削除しました。再ペアリングしてください。"] =
                    "암호화 전 저장된 연결 대상을 삭제했습니다. 다시 페어링하세요.",
                ["Work Liteの接続先固定により、"] = "Work Lite 고정 연결에 따라 ",
                [" からの接続を待ちます。"] = "의 연결을 기다립니다.",
                ["管理者権限のアプリや一部のフルスクリーンアプリを操作する時に使います。"] =
                    "관리자 권한 앱이나 일부 전체 화면 앱을 조작할 때 사용합니다.",
                ["管理者権限で実行中"] = "관리자 권한으로 실행 중",
                ["通常権限で実行中"] = "일반 권한으로 실행 중",
                ["PC間のマウス・キーボード共有"] = "PC 간 마우스 및 키보드 공유",
                ["ゲームモード"] = "게임 모드",
                ["通常動作"] = "일반 동작",
                ["共有停止"] = "공유 중지",
                ["ショートカット"] = "단축키",
                ["現在の状態"] = "현재 상태",
                ["読み込み中..."] = "불러오는 중...",
                ["設定"] = "설정",
                ["ログ"] = "로그",
                ["表示"] = "표시",
                ["終了"] = "종료",
                ["ヘルプ"] = "도움말",
                ["アプリ"] = "앱",
                ["アプリ設定"] = "앱 설정",
                ["接続先PCカードをドラッグして、実際の画面位置に合わせます。"] =
                    "PC 카드를 드래그해 실제 화면 위치에 맞춥니다.",
                ["メインPCを中心に、全PCで同じ画面配置を共有します。"] =
                    "메인 PC를 중심으로 모든 PC에서 같은 화면 배치를 공유합니다.",
                ["選択中のPC"] = "선택한 PC",
                ["メインPC"] = "메인 PC",
                ["表示名"] = "표시 이름",
                ["メインPCにする"] = "메인 PC로 설정",
                ["カードを選択してから名前やメインPCを変更します。"] =
                    "카드를 선택한 뒤 이름이나 메인 PC 설정을 변경합니다.",
                ["このコンピューター"] = "이 컴퓨터",
                ["接続先PC"] = "연결 대상 PC",
                ["手動接続先"] = "수동 연결 대상",
                ["未接続"] = "연결 안 됨",
                ["接続中"] = "연결됨",
                ["右側"] = "오른쪽",
                ["左側"] = "왼쪽",
                ["上側"] = "위쪽",
                ["下側"] = "아래쪽",
                ["ローカルネットワーク内で通信しています"] = "로컬 네트워크에서 통신 중입니다",
                ["｜ペアリング有効"] = "| 페어링 사용",
                ["通信ログを開く ＞"] = "통신 로그 열기 >",
                ["リモート画面接続"] = "원격 화면 연결",
                ["更新"] = "새로고침",
                ["画面を取得しています..."] = "화면을 가져오는 중...",
                ["画面取得を再試行しています..."] = "화면 가져오기를 다시 시도하는 중...",
                ["相手PCの6桁コード"] = "상대 PC의 6자리 코드",
                ["初回ペアリング"] = "초기 페어링",
                ["ペアリング済み"] = "페어링됨",
                ["信頼済みPCがありません。接続すると相手PCに確認画面を表示します。"] =
                    "아직 신뢰된 PC가 없습니다. 연결하면 상대 PC에 확인 창이 표시됩니다.",
                ["信頼済みPCとは次回から自動接続できます。"] =
                    "신뢰된 PC는 다음부터 자동으로 연결할 수 있습니다.",
                ["このPCのコード"] = "이 PC의 코드",
                ["このコードは自動生成されます。相手PCから接続する時は相手側で入力します。"] =
                    "이 코드는 자동으로 생성됩니다. 상대 PC에서 이 PC로 연결할 때 상대 PC에 입력합니다.",
                ["こちらから接続する時は、相手PCに表示された6桁コードを入力してください。"] =
                    "이 PC에서 연결할 때는 상대 PC에 표시된 6자리 코드를 입력하세요.",
                ["未承認PCに接続すると、相手PCに6桁コード付きの確認画面を表示します。"] =
                    "승인되지 않은 PC에 연결하면 상대 PC에 6자리 코드가 있는 확인 화면을 표시합니다.",
                ["接続すると相手PCに確認画面を表示します。"] =
                    "연결하면 상대 PC에 확인 화면을 표시합니다.",
                ["承認されると、次回から自動接続できます。"] =
                    "승인되면 다음부터 자동으로 연결할 수 있습니다.",
                ["承認後は自動接続できます。"] = "승인 후 자동 연결할 수 있습니다.",
                ["接続時に6桁確認コードを自動生成します。"] =
                    "연결할 때 6자리 확인 코드를 자동으로 생성합니다.",
                ["ペアリング確認"] = "페어링 확인",
                ["{0} から接続要求があります。\n\n確認コード: {1}\n\nこのPCを信頼して接続しますか？"] =
                    "{0}에서 연결 요청이 있습니다.\n\n확인 코드: {1}\n\n이 PC를 신뢰하고 연결할까요?",
                ["{0} から接続要求があります。"] = "{0}에서 연결 요청이 있습니다.",
                ["{0}:{1} へ接続しています。"] = "{0}:{1}에 연결 중입니다.",
                ["接続元PCに表示されている番号と一致することを確認してください。"] =
                    "연결을 요청한 PC에 표시된 번호와 일치하는지 확인하세요.",
                ["この番号が接続先PCの確認画面に表示されます。"] =
                    "이 번호가 연결 대상 PC의 확인 화면에 표시됩니다.",
                ["接続先PCで同じ番号を確認して承認してください。"] =
                    "연결 대상 PC에서 같은 번호를 확인한 뒤 승인하세요.",
                ["このPCを信頼済みとして登録し、次回から自動接続を許可します。"] =
                    "이 PC를 신뢰한 PC로 등록하고 다음부터 자동 연결을 허용합니다.",
                ["確認コード"] = "확인 코드",
                ["承認して接続"] = "승인하고 연결",
                ["承認待ち"] = "승인 대기",
                ["拒否"] = "거부",
                ["閉じる"] = "닫기",
                ["接続先"] = "연결 대상",
                ["同じアプリを起動しているPCを自動で探します。"] =
                    "같은 앱을 실행 중인 PC를 자동으로 찾습니다.",
                ["まだPCが見つかっていません。"] = "아직 PC를 찾지 못했습니다.",
                ["このPCを使う"] = "이 PC 사용",
                ["再探索"] = "다시 검색",
                ["手動接続"] = "수동 연결",
                ["接続先IP"] = "연결 IP",
                ["ポート"] = "포트",
                ["接続"] = "연결",
                ["切断"] = "연결 끊기",
                ["このPC"] = "이 PC",
                ["PC名"] = "PC 이름",
                ["このPCのIP"] = "이 PC의 IP",
                ["デバイスID"] = "장치 ID",
                ["待受ポート"] = "대기 포트",
                ["IPを取得できません"] = "IP를 가져올 수 없음",
                ["表示言語"] = "표시 언어",
                ["共有"] = "공유",
                ["キーボード・マウス共有"] = "키보드 및 마우스 공유",
                ["クリップボード共有"] = "클립보드 공유",
                ["テキスト・画像・ファイル・フォルダを共有します。"] =
                    "텍스트, 이미지, 파일, 폴더를 공유합니다.",
                ["切替ショートカットを有効化"] = "전환 단축키 사용",
                ["相手PCへ移動 / Localへ戻る"] = "상대 PC로 이동 / Local로 돌아가기",
                ["安全"] = "안전",
                ["接続グループ名"] = "연결 그룹 이름",
                ["グループ共有コード"] = "그룹 공유 코드",
                ["コードを作る"] = "코드 만들기",
                ["同じグループ名と共有コードのPCだけを表示・接続します。変更すると現在のペアリングとFlow配置をリセットします。"] =
                    "그룹 이름과 공유 코드가 같은 PC만 표시하고 연결합니다. 변경하면 현재 페어링과 Flow 배치가 초기화됩니다.",
                ["Ctrlを押している時だけ画面端でFlow切替"] =
                    "Ctrl을 누를 때만 화면 가장자리에서 Flow 전환",
                ["ゲームモード（共有を完全停止）"] = "게임 모드(공유 완전 중지)",
                ["ゲームモードON中は共有・Flow切替・クリップボード共有を停止します。"] =
                    "게임 모드가 켜져 있으면 공유, Flow 전환, 클립보드 공유가 중지됩니다.",
                ["設定を保存"] = "설정 저장",
                ["常駐"] = "백그라운드",
                ["Windows起動時にDeskBridgeを起動"] = "Windows 시작 시 DeskBridge 실행",
                ["閉じるボタンでトレイに格納"] = "닫기 버튼으로 트레이에 보관",
                ["販売版では初回セットアップで選べる項目です。"] =
                    "판매판에서는 초기 설정에서 선택할 수 있는 항목입니다.",
                ["ライセンス"] = "라이선스",
                ["試用期間"] = "체험 기간",
                ["ライセンスキー"] = "라이선스 키",
                ["認証を反映"] = "인증 반영",
                ["診断"] = "진단",
                ["ログと環境情報だけをまとめます。入力内容やクリップボード本文は含めません。"] =
                    "로그와 환경 정보만 묶습니다. 입력 내용이나 클립보드 본문은 포함하지 않습니다.",
                ["診断パッケージ作成"] = "진단 패키지 생성",
                ["診断フォルダを開けませんでした"] = "진단 폴더를 열 수 없습니다",
                ["診断パッケージを作成できませんでした"] = "진단 패키지를 만들 수 없습니다",
                ["ペアリング"] = "페어링",
                ["このPCの6桁コード"] = "이 PC의 6자리 코드",
                ["更新"] = "새로고침",
                ["相手PCへ初回接続する時は、このコードを相手側で入力します。"] =
                    "처음 상대 PC에 연결할 때 이 코드를 상대 PC에 입력합니다.",
                ["未承認PCからの共有を拒否"] = "승인되지 않은 PC의 공유 거부",
                ["信頼済みPC"] = "신뢰된 PC",
                ["まだ信頼済みPCはありません。"] = "아직 신뢰된 PC가 없습니다.",
                ["信頼を解除"] = "신뢰 해제",
                ["保存済み接続先"] = "저장된 연결 대상",
                ["一度接続したPCは次回から自動接続します。"] =
                    "한 번 연결한 PC는 다음부터 자동 연결됩니다.",
                ["まだ保存済み接続先はありません。"] = "아직 저장된 연결 대상이 없습니다.",
                ["削除"] = "삭제",
                ["接続中（ゲームモード停止）"] = "연결됨(게임 모드 중지)",
                ["未接続（ゲームモード）"] = "연결 안 됨(게임 모드)",
                ["試用期限切れ"] = "체험 기간 만료",
                ["イベントログ"] = "이벤트 로그",
            },
            ["zh-CN"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["会社PC向け制限版"] = "公司电脑限制版",
                ["ファイル・フォルダ共有なし / 管理者権限なし / ペアリング必須"] =
                    "无文件或文件夹共享 / 无管理员权限要求 / 必须配对",
                ["テキストと画像だけを共有します。ファイル・フォルダは共有しません。"] =
                    "仅共享文本和图像。不共享文件或文件夹。",
                ["Work Liteでは管理者権限を要求しません。"] =
                    "Work Lite 不请求管理员权限。",
                ["ファイル・フォルダ共有はこの版では無効です。"] =
                    "此版本已禁用文件和文件夹共享。",
                ["暗号化前の保存済み接続先を削除しました。再ペアリングしてください。"] =
                    "已删除启用加密前保存的连接目标。请重新配对。",
                ["Work Liteの接続先固定により、"] =
                    "根据 Work Lite 固定连接设置，正在等待 ",
                [" からの接続を待ちます。"] = " 连接。",
                ["管理者権限のアプリや一部のフルスクリーンアプリを操作する時に使います。"] =
                    "用于操作管理员权限应用或部分全屏应用。",
                ["管理者権限で実行中"] = "正在以管理员权限运行",
                ["通常権限で実行中"] = "正在以普通权限运行",
                ["PC間のマウス・キーボード共有"] = "在电脑之间共享鼠标和键盘",
                ["ゲームモード"] = "游戏模式",
                ["通常動作"] = "正常运行",
                ["共有停止"] = "共享已停止",
                ["ショートカット"] = "快捷键",
                ["現在の状態"] = "当前状态",
                ["読み込み中..."] = "正在加载...",
                ["設定"] = "设置",
                ["ログ"] = "日志",
                ["表示"] = "显示",
                ["終了"] = "退出",
                ["ヘルプ"] = "帮助",
                ["アプリ"] = "应用",
                ["アプリ設定"] = "应用设置",
                ["接続先PCカードをドラッグして、実際の画面位置に合わせます。"] =
                    "拖动电脑卡片以匹配实际屏幕位置。",
                ["メインPCを中心に、全PCで同じ画面配置を共有します。"] =
                    "以主电脑为中心，在所有电脑上共享同一布局。",
                ["選択中のPC"] = "选中的电脑",
                ["メインPC"] = "主电脑",
                ["表示名"] = "显示名称",
                ["メインPCにする"] = "设为主电脑",
                ["カードを選択してから名前やメインPCを変更します。"] =
                    "选择卡片后可修改名称或主电脑设置。",
                ["このコンピューター"] = "这台电脑",
                ["接続先PC"] = "目标电脑",
                ["手動接続先"] = "手动目标",
                ["未接続"] = "未连接",
                ["接続中"] = "已连接",
                ["右側"] = "右侧",
                ["左側"] = "左侧",
                ["上側"] = "上方",
                ["下側"] = "下方",
                ["ローカルネットワーク内で通信しています"] = "正在通过本地网络通信",
                ["｜ペアリング有効"] = "| 已启用配对",
                ["通信ログを開く ＞"] = "打开通信日志 >",
                ["リモート画面接続"] = "连接远程屏幕",
                ["更新"] = "刷新",
                ["画面を取得しています..."] = "正在获取屏幕...",
                ["画面取得を再試行しています..."] = "正在重试获取屏幕...",
                ["相手PCの6桁コード"] = "对方电脑的 6 位代码",
                ["初回ペアリング"] = "首次配对",
                ["ペアリング済み"] = "已配对",
                ["信頼済みPCがありません。接続すると相手PCに確認画面を表示します。"] =
                    "尚无受信任电脑。连接时会在对方电脑显示确认窗口。",
                ["信頼済みPCとは次回から自動接続できます。"] =
                    "受信任电脑下次可以自动连接。",
                ["このPCのコード"] = "本机代码",
                ["このコードは自動生成されます。相手PCから接続する時は相手側で入力します。"] =
                    "此代码会自动生成。对方电脑连接本机时，请在对方电脑输入。",
                ["こちらから接続する時は、相手PCに表示された6桁コードを入力してください。"] =
                    "从本机连接时，请输入对方电脑显示的 6 位代码。",
                ["未承認PCに接続すると、相手PCに6桁コード付きの確認画面を表示します。"] =
                    "连接未授权电脑时，会在对方电脑显示带 6 位代码的确认窗口。",
                ["接続すると相手PCに確認画面を表示します。"] =
                    "连接时会在对方电脑显示确认窗口。",
                ["承認されると、次回から自動接続できます。"] =
                    "批准后，下次可自动连接。",
                ["承認後は自動接続できます。"] = "批准后可自动连接。",
                ["接続時に6桁確認コードを自動生成します。"] =
                    "连接时会自动生成 6 位确认代码。",
                ["ペアリング確認"] = "配对确认",
                ["{0} から接続要求があります。\n\n確認コード: {1}\n\nこのPCを信頼して接続しますか？"] =
                    "{0} 请求连接。\n\n确认代码：{1}\n\n是否信任这台电脑并连接？",
                ["{0} から接続要求があります。"] = "{0} 请求连接。",
                ["{0}:{1} へ接続しています。"] = "正在连接 {0}:{1}。",
                ["接続元PCに表示されている番号と一致することを確認してください。"] =
                    "请确认此代码与连接来源电脑显示的代码一致。",
                ["この番号が接続先PCの確認画面に表示されます。"] =
                    "此代码会显示在目标电脑的确认窗口中。",
                ["接続先PCで同じ番号を確認して承認してください。"] =
                    "请在目标电脑确认相同代码后批准。",
                ["このPCを信頼済みとして登録し、次回から自動接続を許可します。"] =
                    "将这台电脑注册为受信任电脑，并允许下次自动连接。",
                ["確認コード"] = "确认代码",
                ["承認して接続"] = "批准并连接",
                ["承認待ち"] = "等待批准",
                ["拒否"] = "拒绝",
                ["閉じる"] = "关闭",
                ["接続先"] = "连接目标",
                ["同じアプリを起動しているPCを自動で探します。"] =
                    "自动查找运行此应用的电脑。",
                ["まだPCが見つかっていません。"] = "尚未找到电脑。",
                ["このPCを使う"] = "使用这台电脑",
                ["再探索"] = "重新扫描",
                ["手動接続"] = "手动连接",
                ["接続先IP"] = "目标 IP",
                ["ポート"] = "端口",
                ["接続"] = "连接",
                ["切断"] = "断开连接",
                ["このPC"] = "这台电脑",
                ["PC名"] = "电脑名称",
                ["このPCのIP"] = "本机 IP",
                ["デバイスID"] = "设备 ID",
                ["待受ポート"] = "监听端口",
                ["IPを取得できません"] = "无法获取 IP",
                ["表示言語"] = "显示语言",
                ["共有"] = "共享",
                ["キーボード・マウス共有"] = "键盘和鼠标共享",
                ["クリップボード共有"] = "剪贴板共享",
                ["テキスト・画像・ファイル・フォルダを共有します。"] = "共享文本、图片、文件和文件夹。",
                ["切替ショートカットを有効化"] = "启用切换快捷键",
                ["相手PCへ移動 / Localへ戻る"] = "移动到对方电脑 / 返回 Local",
                ["安全"] = "安全",
                ["接続グループ名"] = "连接组名称",
                ["グループ共有コード"] = "组共享代码",
                ["コードを作る"] = "生成代码",
                ["同じグループ名と共有コードのPCだけを表示・接続します。変更すると現在のペアリングとFlow配置をリセットします。"] =
                    "仅显示并连接组名称和共享代码相同的电脑。更改后会重置当前配对和 Flow 布局。",
                ["Ctrlを押している時だけ画面端でFlow切替"] =
                    "仅在按住 Ctrl 时通过屏幕边缘切换 Flow",
                ["ゲームモード（共有を完全停止）"] = "游戏模式（完全停止共享）",
                ["ゲームモードON中は共有・Flow切替・クリップボード共有を停止します。"] =
                    "游戏模式开启时会停止共享、Flow 切换和剪贴板共享。",
                ["設定を保存"] = "保存设置",
                ["常駐"] = "后台驻留",
                ["Windows起動時にDeskBridgeを起動"] = "Windows 启动时启动 DeskBridge",
                ["閉じるボタンでトレイに格納"] = "点击关闭按钮时最小化到托盘",
                ["販売版では初回セットアップで選べる項目です。"] = "正式版可在初始设置中选择此项。",
                ["ライセンス"] = "许可证",
                ["試用期間"] = "试用期",
                ["ライセンスキー"] = "许可证密钥",
                ["認証を反映"] = "应用授权",
                ["診断"] = "诊断",
                ["ログと環境情報だけをまとめます。入力内容やクリップボード本文は含めません。"] =
                    "仅打包日志和环境信息。不包含输入内容或剪贴板正文。",
                ["診断パッケージ作成"] = "创建诊断包",
                ["診断フォルダを開けませんでした"] = "无法打开诊断文件夹",
                ["診断パッケージを作成できませんでした"] = "无法创建诊断包",
                ["ペアリング"] = "配对",
                ["このPCの6桁コード"] = "本机 6 位代码",
                ["更新"] = "更新",
                ["相手PCへ初回接続する時は、このコードを相手側で入力します。"] =
                    "首次连接对方电脑时，请在对方电脑输入此代码。",
                ["未承認PCからの共有を拒否"] = "拒绝未授权电脑共享",
                ["信頼済みPC"] = "受信任电脑",
                ["まだ信頼済みPCはありません。"] = "尚无受信任电脑。",
                ["信頼を解除"] = "解除信任",
                ["保存済み接続先"] = "已保存连接目标",
                ["一度接続したPCは次回から自動接続します。"] = "连接过一次的电脑下次会自动连接。",
                ["まだ保存済み接続先はありません。"] = "尚无已保存连接目标。",
                ["削除"] = "删除",
                ["接続中（ゲームモード停止）"] = "已连接（游戏模式停止）",
                ["未接続（ゲームモード）"] = "未连接（游戏模式）",
                ["試用期限切れ"] = "试用已过期",
                ["イベントログ"] = "事件日志",
            },
        };
    /// <summary>
    /// Ten seconds. It is declared after the translation table, but it reads no other field, so
    /// where it falls in the initialization order does not change its value.
    /// </summary>
    private static readonly TimeSpan RemoteHostInputStatusCacheDuration = TimeSpan.FromSeconds(10);
}
