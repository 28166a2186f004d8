/*
 * Turns the Japanese log and status texts this window produces into the chosen UI language when
 * they are drawn. LocalizeLogMessage normalizes the text and returns it unchanged for Japanese.
 * Otherwise it first tries the format entries of UiTranslations, so a text carrying values such as
 * a host and port is matched by a regex and rebuilt in the target language. Only then does it look
 * the whole text up in the fixed table below. A text that fits neither is shown in Japanese rather
 * than dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;

namespace DeskBridge.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fixed log texts keyed by their exact Japanese source after trimming and CRLF normalization,
    /// with one translation for each supported non-Japanese language. The default string comparer
    /// is ordinal and case-sensitive, so a key must match the logged text character for character,
    /// full-width punctuation included; a text that differs by one character falls through and
    /// stays Japanese. Texts that carry values are matched through the format entries of
    /// UiTranslations instead.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Korean, string Chinese)> LogMessageTranslations = new()
    {
        ["設定を読み込みました。"] = (
            "Settings loaded.",
            "설정을 불러왔습니다.",
            "已加载设置。"),
        ["設定を保存しました。"] = (
            "Settings saved.",
            "설정을 저장했습니다.",
            "已保存设置。"),
        ["設定変更を保存して共有しました。"] = (
            "Settings change saved and shared.",
            "설정 변경을 저장하고 공유했습니다.",
            "已保存并共享设置更改。"),
        ["設定変更を保存しました。接続後に共有します。"] = (
            "Settings change saved. It will be shared after connection.",
            "설정 변경을 저장했습니다. 연결 후 공유합니다.",
            "已保存设置更改，连接后会共享。"),
        ["通信ログを開きました。"] = (
            "Communication log opened.",
            "통신 로그를 열었습니다.",
            "已打开通信日志。"),
        ["ウィンドウをトレイに格納しました。終了する場合はトレイメニューか停止ツールを使ってください。"] = (
            "The window was minimized to the tray. Use the tray menu or stop tool to exit.",
            "창을 트레이에 보관했습니다. 종료하려면 트레이 메뉴나 중지 도구를 사용하세요.",
            "窗口已最小化到托盘。若要退出，请使用托盘菜单或停止工具。"),
        ["試用期間が終了しているため接続できません。ライセンスキーを入力してください。"] = (
            "The trial has expired. Enter a license key to connect.",
            "체험 기간이 종료되어 연결할 수 없습니다. 라이선스 키를 입력하세요.",
            "试用期已结束，无法连接。请输入许可证密钥。"),
        ["未承認PCへ接続するには、相手PCに表示されている6桁のペアリングコードが必要です。"] = (
            "Enter the 6-digit pairing code shown on the peer PC to connect to an unapproved PC.",
            "승인되지 않은 PC에 연결하려면 상대 PC에 표시된 6자리 페어링 코드가 필요합니다.",
            "连接未授权电脑需要输入对方电脑显示的 6 位配对代码。"),
        ["初回接続のため、相手PCに表示された6桁コードを入力してください。"] = (
            "For first pairing, enter the 6-digit code shown on the peer PC.",
            "처음 연결하려면 상대 PC에 표시된 6자리 코드를 입력하세요.",
            "首次连接时，请输入对方电脑显示的 6 位代码。"),
        ["接続時に相手PCへペアリング確認を表示します。"] = (
            "A pairing confirmation will appear on the peer PC when connecting.",
            "연결할 때 상대 PC에 페어링 확인을 표시합니다.",
            "连接时会在对方电脑显示配对确认。"),
        ["再接続時に初回ペアリング確認を表示します。"] = (
            "First-pairing confirmation will appear when reconnecting.",
            "다시 연결할 때 초기 페어링 확인을 표시합니다.",
            "重新连接时会显示首次配对确认。"),
        ["ゲームモード中のため、ペアリング要求を拒否しました。"] = (
            "Pairing request rejected because game mode is active.",
            "게임 모드 중이므로 페어링 요청을 거부했습니다.",
            "因游戏模式开启，已拒绝配对请求。"),
        ["ペアリング確認コードがないため接続を拒否しました。"] = (
            "Connection rejected because no pairing confirmation code was provided.",
            "페어링 확인 코드가 없어 연결을 거부했습니다.",
            "没有配对确认代码，已拒绝连接。"),
        ["相手PCがペアリングを承認しなかったため接続を中止しました。"] = (
            "Connection stopped because the peer PC did not approve pairing.",
            "상대 PC가 페어링을 승인하지 않아 연결을 중지했습니다.",
            "对方电脑未批准配对，已停止连接。"),
        ["ペアリングコードを更新しました。"] = (
            "Pairing code refreshed.",
            "페어링 코드를 새로고침했습니다.",
            "配对代码已更新。"),
        ["解除する接続先PCを選択してください。"] = (
            "Select the peer PC to remove trust.",
            "신뢰를 해제할 상대 PC를 선택하세요.",
            "请选择要解除信任的目标电脑。"),
        ["ライセンスキーが正しくありません。"] = (
            "The license key is invalid.",
            "라이선스 키가 올바르지 않습니다.",
            "许可证密钥不正确。"),
        ["ライセンスキーを空にしました。"] = (
            "License key cleared.",
            "라이선스 키를 비웠습니다.",
            "许可证密钥已清空。"),
        ["ライセンスキーを保存しました。"] = (
            "License key saved.",
            "라이선스 키를 저장했습니다.",
            "许可证密钥已保存。"),
        ["自動起動設定の反映に失敗しました。"] = (
            "Failed to apply the startup setting.",
            "자동 시작 설정 반영에 실패했습니다.",
            "应用自动启动设置失败。"),
        ["相手PCが接続を拒否しました。相手PCの6桁ペアリングコードを入力して再接続してください。"] = (
            "The peer PC rejected the connection. Enter its 6-digit pairing code and reconnect.",
            "상대 PC가 연결을 거부했습니다. 상대 PC의 6자리 페어링 코드를 입력하고 다시 연결하세요.",
            "对方电脑拒绝了连接。请输入对方电脑的 6 位配对代码后重新连接。"),
        ["相手PCがペアリングを承認しませんでした。相手PCの6桁コードを確認してください。"] = (
            "The peer PC did not approve pairing. Check the peer PC's 6-digit code.",
            "상대 PC가 페어링을 승인하지 않았습니다. 상대 PC의 6자리 코드를 확인하세요.",
            "对方电脑未批准配对。请确认对方电脑的 6 位代码。"),
        ["終了要求を受信したためDeskBridgeを終了します。"] = (
            "Exit request received. Closing DeskBridge.",
            "종료 요청을 받아 DeskBridge를 종료합니다.",
            "已收到退出请求，正在关闭 DeskBridge。"),
        ["接続確認のためPingを送信しました。"] = (
            "Sent Ping to verify the connection.",
            "연결 확인을 위해 Ping을 보냈습니다.",
            "已发送 Ping 以确认连接。"),
        ["接続先PCから切断しました。"] = (
            "Disconnected from the peer PC.",
            "상대 PC와의 연결을 끊었습니다.",
            "已断开与对方电脑的连接。"),
        ["接続待受を停止しました。"] = (
            "Stopped waiting for connections.",
            "연결 대기를 중지했습니다.",
            "已停止等待连接。"),
        ["自分自身への接続を防止しました。接続先PCを自動探索の一覧から選ぶか、相手PCのIPを指定してください。"] = (
            "Prevented connecting to this PC. Select a peer from discovery or enter the peer IP.",
            "이 PC에 연결하지 않도록 막았습니다. 자동 검색 목록에서 상대 PC를 선택하거나 상대 PC의 IP를 입력하세요.",
            "已阻止连接到本机。请从自动发现列表选择对方电脑，或输入对方电脑的 IP。"),
        ["相手PCから接続確認応答がないため、未接続として切断しました。"] = (
            "No confirmation from the peer PC. Marked disconnected.",
            "상대 PC의 연결 확인 응답이 없어 미연결로 처리했습니다.",
            "对方电脑没有返回连接确认，已标记为未连接。"),
        ["保存済み接続先への自動接続はまだ待機中です。"] = (
            "Auto connection to the saved peer is still waiting.",
            "저장된 상대 PC로 자동 연결을 계속 대기 중입니다.",
            "仍在等待自动连接到已保存的目标。"),
        ["Ping送信前に接続してください。"] = (
            "Connect before sending Ping.",
            "Ping을 보내기 전에 연결하세요.",
            "发送 Ping 前请先连接。"),
        ["Pingを送信しました。"] = (
            "Ping sent.",
            "Ping을 보냈습니다.",
            "已发送 Ping。"),
        ["LAN内のPCを再探索しています。"] = (
            "Scanning for PCs on the LAN.",
            "LAN의 PC를 다시 검색하고 있습니다.",
            "正在重新扫描局域网内的电脑。"),
        ["LAN自動探索を開始しました。"] = (
            "LAN discovery started.",
            "LAN 자동 검색을 시작했습니다.",
            "已开始局域网自动发现。"),
        ["保存済み接続先がありません。LAN内のDeskBridgeを探しています。"] = (
            "No saved peers yet. Searching for DeskBridge on the LAN.",
            "저장된 연결 대상이 없습니다. LAN에서 DeskBridge를 찾고 있습니다.",
            "没有已保存的连接目标。正在局域网内查找 DeskBridge。"),
        ["複数の未登録PCが見つかりました。接続先を選んで接続してください。"] = (
            "Multiple unregistered PCs were found. Select the peer to connect.",
            "등록되지 않은 PC가 여러 대 발견되었습니다. 연결할 PC를 선택하세요.",
            "发现多台未注册电脑。请选择要连接的目标。"),
        ["TCPスキャンはすでに実行中です。"] = (
            "TCP scan is already running.",
            "TCP 스캔이 이미 실행 중입니다.",
            "TCP 扫描已在运行。"),
        ["TCPスキャンでもDeskBridgeを探しています。"] = (
            "Scanning for DeskBridge with TCP scan.",
            "TCP 스캔으로도 DeskBridge를 찾고 있습니다.",
            "也正在通过 TCP 扫描查找 DeskBridge。"),
        ["入力共有を使う場合は、Ctrlを押しながら画面端へ移動してください。戻る時もCtrlを押しながら逆側の画面端へ移動します。"] = (
            "Hold Ctrl at the screen edge to use sharing. Hold Ctrl at the opposite edge to return.",
            "공유를 사용할 때는 Ctrl을 누른 채 화면 가장자리로 이동하세요. 돌아올 때도 Ctrl을 누른 채 반대쪽 가장자리로 이동합니다.",
            "使用共享时，请按住 Ctrl 移到屏幕边缘。返回时也请按住 Ctrl 移到反方向边缘。"),
        ["入力共有を使う場合は、画面端へ移動してください。戻る時も逆側の画面端へ移動します。"] = (
            "Move to the screen edge to use sharing. Move to the opposite edge to return.",
            "공유를 사용할 때는 화면 가장자리로 이동하세요. 돌아올 때는 반대쪽 가장자리로 이동합니다.",
            "使用共享时，请移到屏幕边缘。返回时请移到反方向边缘。"),
        ["自分自身からのPingを検出したため、リモート操作対象にはしません。"] = (
            "Detected a Ping from this PC. It will not be used as a remote target.",
            "이 PC에서 온 Ping이므로 원격 조작 대상으로 사용하지 않습니다.",
            "检测到来自本机的 Ping，因此不会作为远程目标使用。"),
        ["接続先にするPCを一覧から選択してください。"] = (
            "Select the peer PC from the list.",
            "목록에서 상대 PC를 선택하세요.",
            "请从列表中选择目标电脑。"),
        ["保存済み接続先がこのPC自身を指していたため、自動接続から外しました。"] = (
            "The saved peer pointed to this PC, so it was removed from auto connect.",
            "저장된 상대 PC가 이 PC를 가리켜 자동 연결에서 제외했습니다.",
            "已保存的目标指向本机，已从自动连接中移除。"),
        ["自分自身からの接続確認応答を検出したため、誤接続として切断します。"] = (
            "Detected a confirmation from this PC. Disconnecting as a mistaken connection.",
            "이 PC에서 온 연결 확인 응답을 감지해 잘못된 연결로 끊습니다.",
            "检测到来自本机的连接确认，作为错误连接断开。"),
        ["Remote操作へ切り替えました。同じショートカット、Pause、Ctrl+Alt+BackspaceでLocalへ戻れます。"] = (
            "Switched to Remote control. Use the same shortcut, Pause, or Ctrl+Alt+Backspace to return to Local.",
            "Remote 조작으로 전환했습니다. 같은 단축키, Pause, Ctrl+Alt+Backspace로 Local로 돌아갈 수 있습니다.",
            "已切换到 Remote 操作。可使用相同快捷键、Pause 或 Ctrl+Alt+Backspace 返回 Local。"),
        ["ゲームモードをONにしました。共有を停止しています。"] = (
            "Game mode turned ON. Sharing is stopped.",
            "게임 모드를 켰습니다. 공유를 중지합니다.",
            "已开启游戏模式。共享已停止。"),
        ["ゲームモードをOFFにしました。共有を再開できます。"] = (
            "Game mode turned OFF. Sharing can resume.",
            "게임 모드를 껐습니다. 공유를 다시 시작할 수 있습니다.",
            "已关闭游戏模式。可以恢复共享。"),
        ["テキストクリップボードが大きすぎるため共有しませんでした。"] = (
            "Text clipboard was too large and was not shared.",
            "텍스트 클립보드가 너무 커서 공유하지 않았습니다.",
            "文本剪贴板过大，未共享。"),
        ["画像クリップボードが大きすぎるため共有しませんでした。"] = (
            "Image clipboard was too large and was not shared.",
            "이미지 클립보드가 너무 커서 공유하지 않았습니다.",
            "图片剪贴板过大，未共享。"),
        ["ファイルクリップボードが大きすぎるため共有しませんでした。"] = (
            "File clipboard was too large and was not shared.",
            "파일 클립보드가 너무 커서 공유하지 않았습니다.",
            "文件剪贴板过大，未共享。"),
        ["受信したテキストクリップボードが大きすぎるため破棄しました。"] = (
            "Received text clipboard was too large and was discarded.",
            "수신한 텍스트 클립보드가 너무 커서 폐기했습니다.",
            "收到的文本剪贴板过大，已丢弃。"),
        ["自分自身からの入力パケットを破棄しました。"] = (
            "Discarded an input packet from this PC.",
            "이 PC에서 온 입력 패킷을 폐기했습니다.",
            "已丢弃来自本机的输入包。"),
        ["Local操作へ戻りました。"] = (
            "Returned to Local control.",
            "Local 조작으로 돌아왔습니다.",
            "已返回 Local 操作。"),
        ["操作先PCの画面端を検知したため、Localへ戻る要求を送信しました。"] = (
            "Detected the peer screen edge and requested return to Local.",
            "상대 PC의 화면 가장자리를 감지해 Local로 돌아가는 요청을 보냈습니다.",
            "检测到对方电脑的屏幕边缘，已请求返回 Local。"),
    };

    /// <summary>
    /// Called each time an entry or status text is drawn, not when it is logged, so the stored
    /// Japanese source can be shown again in another language after a switch. The order of checks
    /// matters: formats are tried before the fixed table, and both are skipped for Japanese.
    /// </summary>
    private string LocalizeLogMessage(string message)
    {
        var source = NormalizeLocalizationSource(message);
        var language = NormalizeLanguage(_config.Ui.Language);
        // Japanese is the source language, so the normalized text is already the answer; note it
        // is the trimmed form, not the caller's original string.
        if (language == "ja-JP")
        {
            return source;
        }

        // Tried for any language, including ones the fixed table has no column for; a language
        // without a UiTranslations table just yields null here.
        var dynamicMessage = LocalizeDynamicLogMessage(source, language);
        if (dynamicMessage is not null)
        {
            return dynamicMessage;
        }

        // From here on only the three columns of the fixed table can help, so any other language
        // code gets the Japanese text back.
        if (language != "en-US" && language != "ko-KR" && language != "zh-CN")
        {
            return source;
        }

        if (!LogMessageTranslations.TryGetValue(source, out var translation))
        {
            return source;
        }

        // The default arm is reached only for zh-CN, because every other code has already returned
        // above.
        return language switch
        {
            "en-US" => translation.English,
            "ko-KR" => translation.Korean,
            _ => translation.Chinese,
        };
    }

    /// <summary>
    /// Trims the message and turns Windows line breaks into "\n", the form the table keys use.
    /// </summary>
    private static string NormalizeLocalizationSource(string message)
    {
        return message.Trim().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Delegates to HelpWindow.NormalizeLanguage, so the codes compared in LocalizeLogMessage come
    /// from the same normalization the help window's class uses.
    /// </summary>
    private static string NormalizeLanguage(string? language)
    {
        return HelpWindow.NormalizeLanguage(language);
    }

    /// <summary>
    /// Matches the text against the format entries of the language's UiTranslations, such as
    /// "{0}:{1} へ接続しています。", and returns the translation with the values put back. Null when
    /// the language has no table or no format entry matches.
    /// </summary>
    private static string? LocalizeDynamicLogMessage(string source, string language)
    {
        if (!UiTranslations.TryGetValue(language, out var translations))
        {
            return null;
        }

        foreach (var (format, translation) in translations)
        {
            // Entries without {0} carry no values and are skipped, so a plain log text is
            // translated only through the fixed table.
            if (!format.Contains("{0}", StringComparison.Ordinal))
            {
                continue;
            }

            // Each {n} becomes a group named pn, so a translation may put the values in another
            // order.
            var pattern = "^" + Regex.Replace(Regex.Escape(format), @"\\\{(\d+)}", "(?<p$1>.+?)") + "$";
            // Example: the format "{0}:{1} へ接続しています。" becomes in effect ^(?<p0>.+?):(?<p1>.+?)
            // へ接続しています。$, so "peer:52000 へ接続しています。" gives p0 = "peer" and p1 = "52000". The
            // anchors force the whole text to match, and Singleline lets a value span the "\n"
            // breaks left by normalization. The first matching format in the table's enumeration
            // order wins.
            var match = Regex.Match(source, pattern, RegexOptions.Singleline);
            if (!match.Success)
            {
                continue;
            }

            // Values are read from p0 upward and stop at the first number the format does not use,
            // at most p9. So a format using {0} and {1} yields two values, and placeholders
            // numbered 10 or higher are never passed on.
            var values = Enumerable.Range(0, 10)
                .Select(index => match.Groups["p" + index])
                .TakeWhile(group => group.Success)
                .Select(group => (object)group.Value)
                .ToArray();
            // The translation may place the values in any order. For the example above, a
            // translation such as "Connecting to {0}:{1}." would give "Connecting to peer:52000.".
            return string.Format(CultureInfo.CurrentCulture, translation, values);
        }

        // No format matched, so the caller falls back to the fixed table.
        return null;
    }
}
