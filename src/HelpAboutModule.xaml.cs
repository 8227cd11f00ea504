/*
 * Builds and switches the pages of a help area inside a WPF user control. Eight named panels, one
 * per topic, share one switch in ShowHelpContent. That switch collapses every panel, shows the one
 * matching a string key, and calls that topic's loader, which clears the panel and refills it with
 * new TextBlocks and StackPanels styled from resources. The same keys reach ShowHelpContent from
 * button clicks, from mouse-enter handlers wired when the control loads, and from the public
 * ShowSpecificHelp and ResetToDefault. Separately, the two QR loaders decode Base64 text into a
 * frozen bitmap and switch between the image and a placeholder.
 */
using System; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media.Imaging; using System.IO;
 
namespace ModManagerGUI { 
    public partial class HelpAboutModule : UserControl { 
        /// <summary>
        /// Text decoded as Base64 by LoadQRCodeImageFromBase64. A non-empty value is decoded into
        /// the QR image, while an empty value shows the placeholder instead.
        /// </summary>
        private const string QRCodeImageBase64 = "QR_CODE_IMAGE_BASE64";
        /// <summary>
        /// InitializeComponent must run first because it creates the named elements (imgQRCode,
        /// qrcodePlaceholder, the buttons and panels) that the next two calls use.
        /// </summary>
        public HelpAboutModule() { InitializeComponent(); LoadQRCodeImageFromBase64(); SetupButtonHoverSwitching(); } 
        private void SetupButtonHoverSwitching() { 
            // The hover handlers are attached inside the Loaded handler, so they are added each
            // time WPF raises Loaded for this control. Any extra handlers only repeat
            // ShowHelpContent, which clears and rebuilds the chosen panel, so the visible result
            // stays the same.
            this.Loaded += (s, e) => { 
                AddButtonHoverEvent(btnHelpHome, "Welcome"); 
                AddButtonHoverEvent(btnHelpTutorial, "Tutorial"); 
                AddButtonHoverEvent(btnHelpFAQ, "FAQ"); 
                AddButtonHoverEvent(btnHelpTroubleshooting, "Troubleshooting"); 
                AddButtonHoverEvent(btnHelpChangelog, "Changelog"); 
                AddButtonHoverEvent(btnHelpAbout, "About"); 
                AddButtonHoverEvent(btnSponsor, "Sponsor"); 
                AddButtonHoverEvent(btnFeedback, "Feedback"); 
            }; 
        } 
        /// <summary>
        /// Makes merely pointing at a button switch the page, without a click. A null button is
        /// skipped rather than throwing, so a missing element only loses its hover behaviour.
        /// </summary>
        private void AddButtonHoverEvent(Button button, string contentName) { 
            if (button != null) { 
                // The lambda captures this call's contentName parameter, so each button keeps its
                // own key even though the same method wires all eight.
                button.MouseEnter += (sender, e) => { ShowHelpContent(contentName); }; 
            } 
        } 
        /// <summary>
        /// Decodes the constant into an image. If the text is empty, the placeholder is shown. If
        /// decoding throws, the empty catch leaves the image and placeholder with whatever
        /// visibility they already had, unlike LoadQRCodeImage, which falls back to the
        /// placeholder.
        /// </summary>
        public void LoadQRCodeImageFromBase64() {
            try {
                string base64Image = QRCodeImageBase64;
                if (!string.IsNullOrEmpty(base64Image)) {
                    // Convert.FromBase64String throws FormatException on text that is not valid
                    // Base64. That exception happens before any visibility change and is absorbed
                    // by the catch.
                    byte[] imageBytes = System.Convert.FromBase64String(base64Image);
                    BitmapImage bitmapImage = new BitmapImage();
                    using (MemoryStream stream = new MemoryStream(imageBytes)) {
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = stream;
                        // OnLoad makes EndInit read and decode the whole stream immediately. That
                        // is what allows the using block to dispose the MemoryStream right
                        // afterwards; with a deferred cache option, the bitmap could try to read a
                        // closed stream later.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        // Freezing makes the bitmap read-only, so it can be shared as an Image
                        // source and used from other threads. No further property changes are
                        // allowed after this.
                        bitmapImage.Freeze();
                    }
                    imgQRCode.Source = bitmapImage;
                    imgQRCode.Visibility = Visibility.Visible;
                    qrcodePlaceholder.Visibility = Visibility.Collapsed;
                } else {
                    imgQRCode.Visibility = Visibility.Collapsed;
                    qrcodePlaceholder.Visibility = Visibility.Visible;
                }
            } catch (Exception) { }
        }
        /// <summary>
        /// Each click handler passes the same key that the matching hover handler uses, so clicking
        /// a button and hovering over it show the same page.
        /// </summary>
        private void BtnHelpHome_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Welcome"); }
        private void BtnHelpTutorial_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Tutorial"); }
        private void BtnHelpFAQ_Click(object sender, RoutedEventArgs e) { ShowHelpContent("FAQ"); }
        private void BtnHelpTroubleshooting_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Troubleshooting"); }
        private void BtnHelpChangelog_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Changelog"); }
        private void BtnHelpAbout_Click(object sender, RoutedEventArgs e) { ShowHelpContent("About"); }
        /// <summary>
        /// Central page switch. Its only shared state is the Visibility of the eight panels, and it
        /// leaves exactly one of them visible when the key matches.
        /// </summary>
        private void ShowHelpContent(string contentName) {
            // All panels are collapsed first, so the previously shown page never stays visible
            // alongside the new one.
            helpWelcomeContent.Visibility = Visibility.Collapsed; helpTutorialContent.Visibility = Visibility.Collapsed;
            helpFAQContent.Visibility = Visibility.Collapsed; helpTroubleshootingContent.Visibility = Visibility.Collapsed;
            helpChangelogContent.Visibility = Visibility.Collapsed; helpAboutContent.Visibility = Visibility.Collapsed;
            helpSponsorContent.Visibility = Visibility.Collapsed; helpFeedbackContent.Visibility = Visibility.Collapsed;
            // Keys are compared case-sensitively. A key matching no case, or null, leaves all
            // eight panels collapsed, so the area shows nothing.
            switch (contentName) {
                case "Welcome": helpWelcomeContent.Visibility = Visibility.Visible; LoadWelcomeContent(); break;
                case "Tutorial": helpTutorialContent.Visibility = Visibility.Visible; LoadTutorialContent(); break;
                case "FAQ": helpFAQContent.Visibility = Visibility.Visible; LoadFAQContent(); break;
                case "Troubleshooting": helpTroubleshootingContent.Visibility = Visibility.Visible; LoadTroubleshootingContent(); break;
                case "Changelog": helpChangelogContent.Visibility = Visibility.Visible; LoadChangelogContent(); break;
                case "About": helpAboutContent.Visibility = Visibility.Visible; LoadAboutContent(); break;
                case "Sponsor": helpSponsorContent.Visibility = Visibility.Visible; LoadSponsorContent(); break;
                case "Feedback": helpFeedbackContent.Visibility = Visibility.Visible; LoadFeedbackContent(); break;
            }
        }
        /// <summary>
        /// The body is empty, so the Welcome page shows only whatever content the panel already
        /// holds from its markup.
        /// </summary>
        private void LoadWelcomeContent() { }
        /// <summary>
        /// Rebuilds the tutorial page from the tuple array below. Clearing the panel first means
        /// repeated hovers or clicks replace the content instead of appending duplicate copies.
        /// </summary>
        private void LoadTutorialContent() {
            helpTutorialContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            // FindResource looks up the key through the element tree and then application
            // resources. It throws ResourceNotFoundException if no "TitleText" style is found, and
            // the same applies to every style lookup in this class.
            TextBlock titleBlock = new TextBlock { Text = "📚 简略教程", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            // Array order is display order. Each tuple becomes a subtitle and a body block, and
            // the "\n" breaks inside Content become line breaks within a single TextBlock.
            var tutorialSteps = new (string Title, string Content)[] {
                ("1. MOD文件管理", "• 使用文件资源浏览器浏览\n• 支持删除、增加(拖放文件或者文件夹到此)\n• 在MOD管理标签页中，选择要管理的MOD\n• 选中mod后点击↗️即可在根目录打包成zip文件，文件过大时可能比较慢"),
                ("2. MOD基本信息设置", "• 这些信息将保存在MOD的INI配置文件中\n• 在MOD基本信息区域，编辑MOD的名称、版本、作者和描述"),
                ("3. MOD主设置", "• 点击设置按钮(⚙️)展开MOD主设置区域\n• 配置路径搜索规则：0=使用BASE补全，1=仅MOD自身"),
                ("4. PVK资源管理", "• 管理游戏资源文件\n• 打包、解包游戏资源文件"),
                ("5. PVK密钥管理", "• 安全管理和保护您的加密密钥\n• 红色字表示该pvkey的权限不属于这个账号!\n• 注意一个pvkey只能被一个账号管理，若要改变账号管理，则会替换生成新的pvkey"),
                ("6. MOD助手", "• 协助转移和创建分享mod\n• 首次运行时会自动提示是否构建mod系统\n• 如不需要mod系统，可以关闭此界面，继续运行其他")
            };
            foreach (var step in tutorialSteps) {
                // The bottom margin of 20 on each step panel is what spaces the steps apart; the
                // blocks inside use their own smaller margins.
                StackPanel stepPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
                TextBlock stepTitle = new TextBlock { Text = step.Title, Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
                stepPanel.Children.Add(stepTitle);
                TextBlock stepContent = new TextBlock { Text = step.Content, Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap };
                stepPanel.Children.Add(stepContent);
                contentPanel.Children.Add(stepPanel);
            }
            helpTutorialContent.Children.Add(contentPanel);
        }
        private void LoadFAQContent() {
            helpFAQContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "❓ 常见问题", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            // Question and answer pairs, rendered in array order with a 15-unit gap between items.
            var faqItems = new (string Question, string Answer)[] {
                ("Q1: MOD管理器支持哪些游戏？", "A: Meteor MOD管理器专门为《流星蝴蝶剑.net》设计，支持该游戏的MOD开发、打包、测试和管理。"),
                ("Q2: 如何创建一个新的MOD？", "A: 直接将文件夹或者.zip文件拖放到mod助手里即可生成，注意要带有前缀，如abc_def_1.0.zip或者abc_def_1.0\\"),
                ("Q3: MOD配置中的0和1代表什么？", "A: 0代表使用BASE基础资源补全缺失文件，1代表仅使用MOD自身的文件。推荐大部分配置使用0，以获得更好的兼容性。"),
                ("Q4: 为什么我的MOD在游戏中不生效？", "A: 检查以下几点：\n1. 配置文件是否正确\n2. 文件路径是否正确\n3. MOD是否已正确打包\n4. 游戏是否正确加载MOD"),
                ("Q5: 如何配置pvkey？", "A: 打开程序登录账号，选中好条目并设置密码即可：\n1. 在pvk管理的文件浏览器中右键新建对应文件夹的pvk\n程序会自动调用设置好的pvkey"),
                ("Q6: 如何新增mod图片？", "A: 在*.ini里的[ModInfo]有image条目，在mod目录下放一张同名的即可\n默认名为info.jpg，可以手动指定比如abc.jpg"),
                ("Q7: 如何多文件夹打包？", "A: 在mods下文件夹新建一个文件夹命名为meteor，将你要打包的文件夹和文件一起放到这里\n切换到这个mod，然后点击pvk操作上的创建pvk按钮，在弹出的窗口中按提示操作。\n此窗口支持非其他路径下的meteor文件夹拖放。注意先生成pvkey文件！")
            };
            foreach (var item in faqItems) {
                StackPanel itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 15) };
                // FontWeight is set as a local value, and local values take precedence over style
                // setters, so the question is bold even if "SubtitleText" specifies another
                // weight.
                TextBlock question = new TextBlock { Text = item.Question, Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 5), FontWeight = FontWeights.Bold };
                itemPanel.Children.Add(question);
                TextBlock answer = new TextBlock { Text = item.Answer, Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap };
                itemPanel.Children.Add(answer);
                contentPanel.Children.Add(itemPanel);
            }
            helpFAQContent.Children.Add(contentPanel);
        }
        private void LoadTroubleshootingContent() {
            helpTroubleshootingContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "🔧 疑难杂症", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            // Two-level data: each category has a title plus its own list of lines, so a category
            // can hold any number of items, including none, which would show only the title.
            var troubleCategories = new (string Title, string[] Items)[] {
                ("1. 管理器无法启动", new[] { "• 检查是否有足够的磁盘空间", "• 可能未安装NET Framework 4.7.2或更高版本" }),
                ("2. MOD无法加载", new[] { "• MOD文件夹结构可能有误", "• ini配置文件配置是否正确", "• pvkey密钥不匹配或者版本不匹配" }),
                ("3. 文件操作失败", new[] { "• 尝试重新启动管理器", "• 检查磁盘空间是否充足", "• 检查文件是否被其他程序占用" }),
                ("4. PVK操作失败", new[] { "• pvkey密钥验证失败", "• 检查PVK文件是否完整", "• 确认加密密钥是否正确", "• 检查文件路径是否包含特殊字符" }),
                ("5. 修改时注意", new[] { "• win10+带缩放UI的，需要新建文件夹，重新解包游戏原版文件", 
                                         "• 注意，游戏的根目录路径必须是英文，否则会出现缩放问题！如meteor、abc等字符", 
                                         "• 再使用“一次性筷子”工具，选择1和2（重定向和图形补丁），如有需要可以最后选择0" }),
                ("6. 使用加密pvk文件时，图形补丁光影消失", new[] { "• 目前暂时存在这个bug", "• 可以在游戏根目录新建一个文件夹存放光影文件，如原版是sn01文件夹打包，则依旧新建sn01文件夹", "• 也可以使用原版文件夹结构进行pvk创建，但依旧保留原有文件夹和光影文件，其他全部打包进pvk文件里。" })
            };
            foreach (var category in troubleCategories) {
                StackPanel categoryPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
                TextBlock title = new TextBlock { Text = category.Title, Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
                categoryPanel.Children.Add(title);
                foreach (string item in category.Items) {
                    // Each line is wrapped in a StackPanel with a left margin of 10, which indents
                    // it under its category title.
                    StackPanel itemPanel = new StackPanel { Margin = new Thickness(10, 0, 0, 5) };
                    TextBlock itemBlock = new TextBlock { Text = item, Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap };
                    itemPanel.Children.Add(itemBlock);
                    categoryPanel.Children.Add(itemPanel);
                }
                contentPanel.Children.Add(categoryPanel);
            }
            helpTroubleshootingContent.Children.Add(contentPanel);
        }
        private void LoadChangelogContent() {
            helpChangelogContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "📋 更新日志", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            // Entries are listed newest first, and the order of this array is the order shown. The
            // Date text of most entries is formatted from the current clock each time the page is
            // built, while the last entry carries fixed text.
            var changelogItems = new (string Version, string Date, string[] Changes)[] {
                ("版本 1.2.6", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 修复dpi缩放问题" }),
                ("版本 1.2.5", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 补全缺失的pvk条目" }),
                ("版本 1.2.4", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 新增一些帮助" }),
                ("版本 1.2.3", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 修复部分bug", "✨ 支持三个路径：根目录、base、mod搜索" }),
                ("版本 1.2.2", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 修复进度条问题", "💫 新增一些打包建议，自行斟酌" }),
                ("版本 1.2.1", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 支持原版结构" }),
                ("版本 1.1.1", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 去掉显卡", "🛠 支持按住拖动UI", "💫 优化dll安装说明", "✨ 可在调用后关闭程序", "🐴 支持右键关闭内部界面", "☞  修复打包分享时错误的文件大小值", "⏩ 修复pvk操作中pvk创建的bug，现在支持整个游戏打包" }),
                ("版本 1.1.0", DateTime.Now.ToString("yyyy年MM月"), new[] { "🚀 修复一些bug", "💫 优化窗口拖拽", "✨ 打包mod分享提示", "📁 优化迁移助手功能", "✨ 增大ui界面并直接呼叫exe", "🐛 新增一些帮助与其他明显提示", "✨ 集成游戏基础设置内容与全屏设置" }),
                ("版本 1.0.0", "2025年12月", new[] { "🎉 Meteor MOD管理器开发成功", "✨ 实现基本的MOD文件管理", "📁 简易文件资源浏览器", "⚙️ MOD主设置配置", "📁 PVK文件管理", "🔑 PVK密钥管理", "❓ 基本帮助、关于" })
            };
            foreach (var item in changelogItems) {
                StackPanel versionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 25) };
                TextBlock versionTitle = new TextBlock { Text = item.Version, Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 5), FontWeight = FontWeights.Bold };
                versionPanel.Children.Add(versionTitle);
                // The local Gray Foreground overrides any foreground colour set by the "BodyText"
                // style, setting the date line apart from the change lines below it.
                TextBlock dateText = new TextBlock { Text = "发布日期: " + item.Date, Style = (Style)FindResource("BodyText"), Margin = new Thickness(0, 0, 0, 10), Foreground = System.Windows.Media.Brushes.Gray };
                versionPanel.Children.Add(dateText);
                foreach (string change in item.Changes) {
                    // A left margin of 10 indents each change under its version heading, and a
                    // bottom margin of 8 separates consecutive changes.
                    StackPanel changePanel = new StackPanel { Margin = new Thickness(10, 0, 0, 8) };
                    TextBlock changeText = new TextBlock { Text = change, Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap };
                    changePanel.Children.Add(changeText);
                    versionPanel.Children.Add(changePanel);
                }
                contentPanel.Children.Add(versionPanel);
            }
            helpChangelogContent.Children.Add(contentPanel);
        }
        /// <summary>
        /// Builds a fixed About page: a description, a goal paragraph, and a short indented list of
        /// technology notes, all in a single StackPanel.
        /// </summary>
        private void LoadAboutContent() {
            helpAboutContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "ℹ️ 关于", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            TextBlock descriptionBlock = new TextBlock { Text = "本程序旨在解决多版本mod搬运和创造时，冗余重复的文件，方便单机mod开发，附带加密（pvk）功能，以适当保护mod作者的资源。", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 25) };
            contentPanel.Children.Add(descriptionBlock);
            TextBlock featuresTitle = new TextBlock { Text = "🌟 开发目标", Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(featuresTitle);
            TextBlock featuresContent = new TextBlock { Text = "一如流星深似海，一晃10年过去（2015入的局），我的目标就是没有目标！", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 25) };
            contentPanel.Children.Add(featuresContent);
            TextBlock techTitle = new TextBlock { Text = "💡 技术", Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(techTitle);
            // Each string becomes one indented row through the same wrapper pattern used in the
            // troubleshooting and changelog lists.
            string[] techItems = { "• 本程序基于.NET Framework 4.7.2+", "• 使用远古WPF现代化界面开发", "• 集成PVK加密解密" };
            foreach (string item in techItems) {
                StackPanel itemPanel = new StackPanel { Margin = new Thickness(10, 0, 0, 8) };
                TextBlock itemBlock = new TextBlock { Text = item, Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap };
                itemPanel.Children.Add(itemBlock);
                contentPanel.Children.Add(itemPanel);
            }
            helpAboutContent.Children.Add(contentPanel);
        }
        private void BtnSponsor_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Sponsor"); }
        private void BtnFeedback_Click(object sender, RoutedEventArgs e) { ShowHelpContent("Feedback"); }
        /// <summary>
        /// Builds the acknowledgements page in two lists separated by a rule. Supporter names go
        /// through CreateSponsorItem and suggestion contributors through CreateSuggesterItem, so
        /// the two lists look different.
        /// </summary>
        private void LoadSponsorContent() {
            helpSponsorContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "💖 赞助名单", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            TextBlock descriptionBlock = new TextBlock { Text = "感谢以下朋友的慷慨支持。你们的支持是流星MOD管理器持续发展的动力。", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 25), FontStyle = FontStyles.Italic };
            contentPanel.Children.Add(descriptionBlock);
            string[] sponsorItems = { "星河旅人", "晨风" };
            foreach (string item in sponsorItems) {
                StackPanel itemPanel = CreateSponsorItem(item);
                contentPanel.Children.Add(itemPanel);
            }
            // FindResource returns object, so the cast to Brush throws InvalidCastException if
            // "BorderBrush" resolves to something other than a Brush.
            Separator sep = new Separator { Margin = new Thickness(0, 30, 0, 30), Height = 1, Background = (System.Windows.Media.Brush)FindResource("BorderBrush") };
            contentPanel.Children.Add(sep);
            TextBlock thankYouTitle = new TextBlock { Text = "🌟 工具开发建议", Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 15) };
            contentPanel.Children.Add(thankYouTitle);
            TextBlock thankYouText = new TextBlock { Text = "以下朋友为流星MOD管理器的发展提出了宝贵建议：", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(thankYouText);
            string[] suggestionOwners = { "晨风" };
            foreach (string name in suggestionOwners) {
                StackPanel itemPanel = CreateSuggesterItem(name);
                contentPanel.Children.Add(itemPanel);
            }
            // The bottom margin of 50 leaves empty space below the last entry when the page is
            // scrolled to its end.
            TextBlock finalText = new TextBlock { Text = "", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 50), TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            contentPanel.Children.Add(finalText);
            helpSponsorContent.Children.Add(contentPanel);
        }
        /// <summary>
        /// Builds a left-indented row with a prefix in front of the name. FontSize 14 is a local
        /// value and overrides the style's size.
        /// </summary>
        private StackPanel CreateSuggesterItem(string name) {
            StackPanel itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            TextBlock nameText = new TextBlock { Text = "💡 " + name, Style = (Style)FindResource("BodyText"), FontSize = 14, Margin = new Thickness(15, 5, 0, 5) };
            itemPanel.Children.Add(nameText);
            return itemPanel;
        }
        /// <summary>
        /// Builds a centred row showing the bare name, in contrast to the indented, prefixed rows
        /// made by CreateSuggesterItem.
        /// </summary>
        private StackPanel CreateSponsorItem(string name) {
            StackPanel itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            TextBlock nameText = new TextBlock { Text = name, Style = (Style)FindResource("BodyText"), FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            itemPanel.Children.Add(nameText);
            return itemPanel;
        }
        /// <summary>
        /// Builds the feedback page: contact lines, a separator, then numbered tips. Unlike the
        /// other lists in this class, these TextBlocks are added directly to the page without a
        /// wrapping StackPanel and are not set to wrap.
        /// </summary>
        private void LoadFeedbackContent() {
            helpFeedbackContent.Children.Clear();
            StackPanel contentPanel = new StackPanel();
            TextBlock titleBlock = new TextBlock { Text = "💬 反馈", Style = (Style)FindResource("TitleText"), Margin = new Thickness(0, 0, 0, 20) };
            contentPanel.Children.Add(titleBlock);
            TextBlock descriptionBlock = new TextBlock { Text = "在使用中遇到问题或有任何建议，欢迎联系我。", Style = (Style)FindResource("BodyText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 25) };
            contentPanel.Children.Add(descriptionBlock);
            TextBlock contactTitle = new TextBlock { Text = "联系方式", Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(contactTitle);
            string[] contacts = { "QQ：100000001" };
            foreach (string contact in contacts) {
                // A bullet is prepended here, so entries in the contacts array are written without
                // one.
                TextBlock contactItem = new TextBlock { Text = "• " + contact, Style = (Style)FindResource("BodyText"), Margin = new Thickness(15, 5, 0, 5) };
                contentPanel.Children.Add(contactItem);
            }
            Separator sep = new Separator { Margin = new Thickness(0, 25, 0, 25), Height = 1, Background = (System.Windows.Media.Brush)FindResource("BorderBrush") };
            contentPanel.Children.Add(sep);
            TextBlock feedbackTitle = new TextBlock { Text = "反馈建议", Style = (Style)FindResource("SubtitleText"), Margin = new Thickness(0, 0, 0, 10) };
            contentPanel.Children.Add(feedbackTitle);
            string[] feedbackPoints = { "1. 详细描述遇到的问题", "2. 提供相关截图或日志", "3. 说明您的系统环境", "4. 提出您的功能建议" };
            foreach (string point in feedbackPoints) {
                TextBlock pointItem = new TextBlock { Text = point, Style = (Style)FindResource("BodyText"), Margin = new Thickness(15, 5, 0, 5) };
                contentPanel.Children.Add(pointItem);
            }
            helpFeedbackContent.Children.Add(contentPanel);
        }
        /// <summary>
        /// Public variant of the QR loader that takes the Base64 text as an argument. It uses the
        /// same decode, cache and freeze sequence as LoadQRCodeImageFromBase64.
        /// </summary>
        public void LoadQRCodeImage(string base64Data) {
            try {
                // Both null and empty input take the placeholder branch, so callers can clear the
                // image by passing either one.
                if (!string.IsNullOrEmpty(base64Data)) {
                    byte[] imageBytes = System.Convert.FromBase64String(base64Data);
                    BitmapImage bitmapImage = new BitmapImage();
                    using (MemoryStream stream = new MemoryStream(imageBytes)) {
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = stream;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                    }
                    imgQRCode.Source = bitmapImage;
                    imgQRCode.Visibility = Visibility.Visible;
                    qrcodePlaceholder.Visibility = Visibility.Collapsed;
                } else {
                    imgQRCode.Visibility = Visibility.Collapsed;
                    qrcodePlaceholder.Visibility = Visibility.Visible;
                }
            } catch (Exception) {
                // Unlike the constructor-time loader, any failure here (invalid Base64 or
                // undecodable image bytes) hides the image and shows the placeholder, leaving a
                // defined state.
                imgQRCode.Visibility = Visibility.Collapsed;
                qrcodePlaceholder.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Public entry point for other code. It accepts the same keys as the switch in
        /// ShowHelpContent, and an unknown key collapses every page.
        /// </summary>
        public void ShowSpecificHelp(string helpType) { ShowHelpContent(helpType); }
        /// <summary>
        /// Returns the area to the Welcome page, which has no loader content of its own and shows
        /// only what its panel already holds.
        /// </summary>
        public void ResetToDefault() { ShowHelpContent("Welcome"); }
    }
}
