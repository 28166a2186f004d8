using System.Windows;
using System.Windows.Media;

namespace DeskBridge.App;

public partial class HelpWindow : Window
{
    /// <summary>
    /// The language string is any culture-like tag; unrecognized or null values fall back to
    /// Japanese, so construction never fails on an unknown language.
    /// </summary>
    public HelpWindow(string language)
    {
        InitializeComponent();
        ApplyLanguage(language);
    }

    private void ApplyLanguage(string language)
    {
        // Every switch below matches only the canonical tags returned here, so a new language must
        // be added to NormalizeLanguage and to each switch, or it silently shows Japanese.
        var normalizedLanguage = NormalizeLanguage(language);
        var sections = normalizedLanguage switch
        {
            "en-US" => BuildEnglishSections(),
            "ko-KR" => BuildKoreanSections(),
            "zh-CN" => BuildChineseSections(),
            _ => BuildJapaneseSections()
        };

        TitleText.Text = normalizedLanguage switch
        {
            "en-US" => "DeskBridge Help",
            "ko-KR" => "DeskBridge 도움말",
            "zh-CN" => "DeskBridge 帮助",
            _ => "DeskBridge ヘルプ"
        };
        LeadText.Text = normalizedLanguage switch
        {
            "en-US" => "Check connection, Flow, game mode, and recovery controls here.",
            "ko-KR" => "연결, Flow, 게임 모드, 복구 조작을 여기에서 확인할 수 있습니다.",
            "zh-CN" => "在这里查看连接、Flow、游戏模式和恢复操作。",
            _ => "接続、Flow、ゲームモード、復旧操作をここで確認できます。"
        };
        CloseButton.Content = normalizedLanguage switch
        {
            "en-US" => "Close",
            "ko-KR" => "닫기",
            "zh-CN" => "关闭",
            _ => "閉じる"
        };

        // Clearing first keeps repeated calls from stacking duplicate sections.
        SectionsPanel.Children.Clear();
        foreach (var section in sections)
        {
            SectionsPanel.Children.Add(CreateSection(section));
        }
    }

    /// <summary>
    /// Each section becomes a bordered card holding a title over a body; cards are stacked with a
    /// 12-unit bottom margin.
    /// </summary>
    private static System.Windows.Controls.Border CreateSection(HelpSection section)
    {
        var title = new System.Windows.Controls.TextBlock
        {
            Text = section.Title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 7)
        };
        var body = new System.Windows.Controls.TextBlock
        {
            Text = section.Body,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21,
            Foreground = MutedTextBrush
        };
        return new System.Windows.Controls.Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(217, 226, 234)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new System.Windows.Controls.StackPanel { Children = { title, body } }
        };
    }

    /// <summary>
    /// All four builders return the same seven topics in the same order; keep them in step when
    /// adding or editing a topic.
    /// </summary>
    private static HelpSection[] BuildJapaneseSections()
    {
        return
        [
            new("接続", "両方のPCでDeskBridgeを起動すると、自動探索と待受が始まります。見つからない場合だけ、接続先IPとポートを手動で指定してください。"),
            new("Flow配置", "Flow画面のPCカードをドラッグすると、画面端で移動する方向を変更できます。配置は接続先PCにも共有されます。"),
            new("ゲームモード", "ゲームモードをONにすると、共有、Flow切替、クリップボード共有を完全に止めます。ゲーム中の入力遅延や誤作動を避けたい時に使います。"),
            new("ショートカット", "設定画面のショートカットは、相手PCへ移動する操作とLocalへ戻る操作の両方に使います。設定は接続先PCにも共有されます。"),
            new("クリップボード共有", "テキスト、画像、ファイル、フォルダの共有に対応しています。ゲームモードON中は共有を停止します。"),
            new("戻れない時", "切替ショートカット、Pause、Ctrl+Alt+BackspaceでLocalへ戻せます。操作がおかしい時はゲームモードONで共有を止めてください。"),
            new("ログ", "Flow画面右下の「通信ログを開く」からローカルの通信ログを開けます。画面内ログは最新が上に表示されます。")
        ];
    }

    private static HelpSection[] BuildEnglishSections()
    {
        return
        [
            new("Connection", "Start DeskBridge on both PCs. Discovery and listening start automatically. Use manual IP and port only when discovery cannot find the other PC."),
            new("Flow layout", "Drag the PC card on the Flow screen to change the edge direction. The layout is shared with the connected PC."),
            new("Game mode", "When game mode is ON, sharing, Flow switching, and clipboard sharing are fully stopped. Use it to avoid input latency or accidental switching while gaming."),
            new("Shortcut", "The shortcut configured in Settings toggles both moving to the peer PC and returning to Local. It is shared with the connected PC."),
            new("Clipboard sharing", "Text, images, files, and folders can be shared. Sharing pauses while game mode is ON."),
            new("Recovery", "Use the switch shortcut, Pause, or Ctrl+Alt+Backspace to return to Local. If input feels wrong, turn game mode ON to stop sharing."),
            new("Logs", "Use Open communication log at the bottom right of the Flow screen to open the local log. The in-app event log shows newest entries first.")
        ];
    }

    private static HelpSection[] BuildKoreanSections()
    {
        return
        [
            new("연결", "두 PC에서 DeskBridge를 실행하면 자동 검색과 대기가 시작됩니다. 검색되지 않을 때만 IP와 포트를 수동으로 지정하세요."),
            new("Flow 배치", "Flow 화면에서 PC 카드를 드래그하면 화면 가장자리 이동 방향을 바꿀 수 있습니다. 배치는 연결된 PC에도 공유됩니다."),
            new("게임 모드", "게임 모드를 켜면 공유, Flow 전환, 클립보드 공유가 완전히 중지됩니다. 게임 중 입력 지연이나 오작동을 피할 때 사용하세요."),
            new("단축키", "설정의 단축키는 상대 PC로 이동할 때와 Local로 돌아올 때 모두 사용됩니다. 설정은 연결된 PC에도 공유됩니다."),
            new("클립보드 공유", "텍스트, 이미지, 파일, 폴더 공유를 지원합니다. 게임 모드가 켜져 있으면 공유가 중지됩니다."),
            new("복구", "전환 단축키, Pause, Ctrl+Alt+Backspace로 Local로 돌아올 수 있습니다. 입력이 이상하면 게임 모드를 켜서 공유를 중지하세요."),
            new("로그", "Flow 화면 오른쪽 아래의 통신 로그 열기로 로컬 로그를 열 수 있습니다. 앱 내 이벤트 로그는 최신 항목이 위에 표시됩니다.")
        ];
    }

    private static HelpSection[] BuildChineseSections()
    {
        return
        [
            new("连接", "在两台电脑上启动 DeskBridge 后，会自动开始搜索和监听。只有在找不到对方电脑时，才需要手动输入 IP 和端口。"),
            new("Flow 布局", "在 Flow 画面拖动电脑卡片，可以改变屏幕边缘切换方向。布局会同步到已连接的电脑。"),
            new("游戏模式", "开启游戏模式后，会完全停止共享、Flow 切换和剪贴板共享。适合在游戏中避免输入延迟或误切换。"),
            new("快捷键", "设置中的快捷键同时用于移动到对方电脑和返回 Local。该设置也会同步到已连接的电脑。"),
            new("剪贴板共享", "支持共享文本、图片、文件和文件夹。游戏模式开启时会停止共享。"),
            new("恢复操作", "可以使用切换快捷键、Pause 或 Ctrl+Alt+Backspace 返回 Local。输入异常时，请开启游戏模式停止共享。"),
            new("日志", "点击 Flow 画面右下角的“打开通信日志”可以打开本地日志。应用内事件日志会把最新内容显示在最上方。")
        ];
    }

    /// <summary>
    /// Matching is case-insensitive and ignores surrounding whitespace, e.g. " EN-us " gives
    /// "en-US". Regional variants not listed, such as "en-GB" or "zh-TW", fall through to Japanese.
    /// </summary>
    internal static string NormalizeLanguage(string? language)
    {
        return language?.Trim().ToLowerInvariant() switch
        {
            "en" or "en-us" => "en-US",
            "ko" or "ko-kr" => "ko-KR",
            "zh" or "zh-cn" or "zh-hans" => "zh-CN",
            _ => "ja-JP"
        };
    }

    /// <summary>
    /// Brushes are shared across all windows because they are static; they are never modified after
    /// creation.
    /// </summary>
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(19, 32, 44));
    private static readonly Brush MutedTextBrush = new SolidColorBrush(Color.FromRgb(100, 115, 134));

    private sealed record HelpSection(string Title, string Body);

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
