/*
 * Turns a toolbar query and its local matches into display rows: local candidates come first, then
 * either one direct-site row for URL-like input or one browser search card built from an engine
 * URL template. Engine choice goes through NormalizeEngineKey and ResolveEngine. A custom template
 * is accepted only after IsValidCustomTemplate fills it twice through BuildBrowserUrl and compares
 * the results. TryNormalizeDirectUrl decides whether text is an http(s) address, localhost, a
 * dotted IPv4 address or a bare domain whose last label is in KnownWebTlds. Every member is static
 * and keeps nothing between calls, and ClampHorizontalPixels is a separate helper for placing a
 * window inside a work area.
 */
namespace NorroTia.Core.TopBar;

/// <summary>最小联合搜索引擎描述，供工具条按当前首选项选择浏览器联动目标。</summary>
/// <param name="Key">引擎稳定键名，比如 bing、google、baidu、custom。</param>
/// <param name="DisplayName">分隔符后浏览器卡片显示名，比如 必应、Google、自定义引擎。</param>
/// <param name="UrlTemplate">浏览器搜索 URL 模板，固定占位符是 {0}。</param>
public sealed record TopBarSearchEngineInfo(string Key, string DisplayName, string UrlTemplate);

/// <summary>结果行种类。</summary>
public enum TopBarSearchRowKind
{
    /// <summary>本地应用、系统项目或已经存在的本地目标。</summary>
    Local = 0,
    /// <summary>用默认浏览器打开搜索或直达网址。</summary>
    Browser = 1,
    /// <summary>保留给直达网址行。</summary>
    Direct = 2
}

/// <summary>窗口显示的一行。<see cref="Local" /> 只由本地匹配生成。</summary>
public sealed record TopBarSearchRow(
    TopBarSearchRowKind Kind,
    string Title,
    string Subtitle,
    TopBarSearchCandidate? Local,
    string? BrowserUrl);

/// <summary>无副作用规则；不打开窗口或网址。</summary>
public static class TopBarSearchRowRules
{
    /// <summary>受控引擎键：Bing，固定兼容旧调用默认值。</summary>
    public const string EngineBing = "bing";
    /// <summary>受控引擎键：Google。</summary>
    public const string EngineGoogle = "google";
    /// <summary>受控引擎键：Baidu。</summary>
    public const string EngineBaidu = "baidu";
    /// <summary>受控引擎键：Custom，只在 URL 模板通过固定验证时生效。</summary>
    public const string EngineCustom = "custom";

    /// <summary>Bing 规范定义。</summary>
    public static TopBarSearchEngineInfo BingEngine { get; } =
        new(EngineBing, "必应", DefaultBrowserUrlTemplate);

    /// <summary>Google 规范定义。</summary>
    public static TopBarSearchEngineInfo GoogleEngine { get; } =
        new(EngineGoogle, "Google", "https://www.google.com/search?q={0}");

    /// <summary>Baidu 规范定义。</summary>
    public static TopBarSearchEngineInfo BaiduEngine { get; } =
        new(EngineBaidu, "百度", "https://www.baidu.com/s?wd={0}");

    /// <summary>默认浏览器卡片显示名。</summary>
    public const string DefaultBrowserName = "必应";

    /// <summary>默认搜索模板，固定只含一个 {0} 查询占位。</summary>
    public const string DefaultBrowserUrlTemplate = "https://www.bing.com/search?q={0}";

    /// <summary>兼容卡片标题：长查询截断，保留打开必应搜索的可选行语义。</summary>
    public const int BrowserTitleQueryLimit = 32;

    /// <summary>清理无效或未知受控引擎键；调用方负责不把原始 UI 文本传进来。</summary>
    public static string NormalizeEngineKey(string? engineKey)
    {
        // Each comparison trims the key and ignores case, so " GOOGLE " maps to "google". Null,
        // empty or unrecognised keys, including "bing" itself, fall through to the Bing key at the
        // end.
        if (string.Equals(engineKey?.Trim(), EngineGoogle, StringComparison.OrdinalIgnoreCase))
        {
            return EngineGoogle;
        }

        if (string.Equals(engineKey?.Trim(), EngineBaidu, StringComparison.OrdinalIgnoreCase))
        {
            return EngineBaidu;
        }

        if (string.Equals(engineKey?.Trim(), EngineCustom, StringComparison.OrdinalIgnoreCase))
        {
            return EngineCustom;
        }

        return EngineBing;
    }

    /// <summary>
    /// 校验自定义 URL 模板：必须含 {0}；代入查询后仍是同主机、无 userinfo 的 http(s) 地址，
    /// 且不同查询确实改变路径、查询串或片段。
    /// </summary>
    public static bool IsValidCustomTemplate(string? template)
    {
        // A null, blank or placeholder-free template fails at once, before any URL is built.
        var normalizedTemplate = template?.Trim();
        if (string.IsNullOrEmpty(normalizedTemplate) ||
            !normalizedTemplate.Contains("{0}", StringComparison.Ordinal))
        {
            return false;
        }

        // The template is filled with a plain word and with a query holding a space, an ampersand,
        // an equals sign and non-ASCII text. Both filled strings must parse as absolute URIs for
        // the template to pass.
        var plainProbeUrl = BuildBrowserUrl(normalizedTemplate, "alpha");
        var escapingProbeQuery = "hello world&a=1 测试";
        var escapedQueryUrl = BuildBrowserUrl(normalizedTemplate, escapingProbeQuery);
        if (!Uri.TryCreate(plainProbeUrl, UriKind.Absolute, out var plainProbeUri) ||
            !Uri.TryCreate(escapedQueryUrl, UriKind.Absolute, out var escapedQueryUri))
        {
            return false;
        }

        // Only the plain probe's scheme is tested against http and https. The escaped probe is
        // then required to carry the same scheme.
        var validHttpScheme = plainProbeUri.Scheme == Uri.UriSchemeHttp ||
            plainProbeUri.Scheme == Uri.UriSchemeHttps;

        return validHttpScheme &&
            escapedQueryUri.Scheme == plainProbeUri.Scheme &&
            !string.IsNullOrEmpty(plainProbeUri.Host) &&
            string.Equals(plainProbeUri.Host, escapedQueryUri.Host, StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrEmpty(plainProbeUri.UserInfo) &&
            string.IsNullOrEmpty(escapedQueryUri.UserInfo) &&
            !string.Equals(
                plainProbeUri.PathAndQuery + plainProbeUri.Fragment,
                escapedQueryUri.PathAndQuery + escapedQueryUri.Fragment,
                StringComparison.Ordinal);
    }

    /// <summary>规范受控引擎和自定义 URL 模板；invalid custom 默认回退 Bing。</summary>
    public static TopBarSearchEngineInfo ResolveEngine(string? engineKey, string? customUrlTemplate)
    {
        // A custom key with an invalid template falls to the default arm and yields BingEngine. A
        // valid template is stored trimmed, which is the same text that was validated.
        return NormalizeEngineKey(engineKey) switch
        {
            EngineGoogle => GoogleEngine,
            EngineBaidu => BaiduEngine,
            EngineCustom when IsValidCustomTemplate(customUrlTemplate) =>
                new TopBarSearchEngineInfo(EngineCustom, "自定义引擎", customUrlTemplate!.Trim()),
            _ => BingEngine
        };
    }

    /// <summary>
    /// 直达判断接受的常见顶级域名；只看最后一个标签。
    /// </summary>
    private static readonly HashSet<string> KnownWebTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "cn", "net", "org", "io", "dev", "app", "ai", "gov",
        "edu", "co", "me", "tv", "gg", "xyz", "top", "info", "biz",
        "uk", "jp", "de", "fr", "kr", "tw", "hk", "sg", "ru", "ca",
        "au", "eu", "us", "to", "fm", "ly", "be", "ch", "nl", "se",
        "pro", "tech", "site", "online", "store", "cloud", "blog",
        "wiki", "page", "link", "live", "news", "work", "run", "moe"
    };

    /// <summary>
    /// 直达判断：显式 http(s) 地址、localhost、点分 IPv4 或白名单顶级域的裸域名时命中，
    /// 返回规范化地址和显示主机名。
    /// 不接受含空白、控制字符、反斜杠或 userinfo 的裸输入。
    /// </summary>
    public static bool TryNormalizeDirectUrl(string? input, out string absoluteUrl, out string displayHost)
    {
        // Both outputs stay empty on every false return.
        absoluteUrl = string.Empty;
        displayHost = string.Empty;

        var text = input?.Trim() ?? string.Empty;
        // Control characters are rejected before any parsing, in both the explicit and the bare
        // branches.
        if (text.Length == 0 || text.Any(char.IsControl))
        {
            return false;
        }

        // With an explicit http(s) prefix, any host type that Uri recognises is accepted,
        // including IP literals and any top-level domain. The TLD whitelist does not apply here,
        // and a failed parse returns false without trying the bare rules.
        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(text, UriKind.Absolute, out var explicitUri) &&
                (explicitUri.Scheme == Uri.UriSchemeHttp || explicitUri.Scheme == Uri.UriSchemeHttps) &&
                !string.IsNullOrEmpty(explicitUri.Host) &&
                explicitUri.HostNameType != UriHostNameType.Unknown)
            {
                absoluteUrl = explicitUri.AbsoluteUri;
                displayHost = FormatDisplayHost(explicitUri);
                return true;
            }

            return false;
        }

        if (text.Any(char.IsWhiteSpace) ||
            text.Contains('\\', StringComparison.Ordinal) ||
            text.Contains("://", StringComparison.Ordinal) ||
            text.StartsWith('.') ||
            text.StartsWith('/'))
        {
            return false;
        }

        if (IsLocalhostAddress(text))
        {
            if (Uri.TryCreate("http://" + text, UriKind.Absolute, out var localhostUri) &&
                localhostUri.Scheme == Uri.UriSchemeHttp &&
                string.Equals(localhostUri.Host, "localhost", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(localhostUri.UserInfo))
            {
                absoluteUrl = localhostUri.AbsoluteUri;
                displayHost = FormatDisplayHost(localhostUri);
                return true;
            }

            return false;
        }

        if (!Uri.TryCreate("https://" + text, UriKind.Absolute, out var directUri) ||
            directUri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(directUri.UserInfo))
        {
            return false;
        }

        if (directUri.HostNameType == UriHostNameType.IPv4)
        {
            var rawHost = ExtractRawHost(text);
            if (rawHost.Count(character => character == '.') == 3 &&
                System.Net.IPAddress.TryParse(rawHost, out var ipAddress) &&
                ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                Uri.TryCreate("http://" + text, UriKind.Absolute, out var ipv4Uri) &&
                ipv4Uri.Scheme == Uri.UriSchemeHttp &&
                string.IsNullOrEmpty(ipv4Uri.UserInfo))
            {
                absoluteUrl = ipv4Uri.AbsoluteUri;
                displayHost = FormatDisplayHost(ipv4Uri);
                return true;
            }

            return false;
        }

        // Any other host type, such as a bracketed IPv6 literal, is not a bare direct target.
        if (directUri.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        // The host needs at least two non-empty labels. "example" fails, "example.com" passes, and
        // "printer.local" fails because "local" is not in KnownWebTlds.
        var labels = directUri.Host.Split('.');
        if (labels.Length < 2 || labels.Any(label => label.Length == 0))
        {
            return false;
        }

        var tld = labels[^1];
        if (!KnownWebTlds.Contains(tld))
        {
            return false;
        }

        // A bare domain keeps the https form that was used for parsing.
        absoluteUrl = directUri.AbsoluteUri;
        displayHost = FormatDisplayHost(directUri);
        return true;
    }

    /// <summary>
    /// 按引擎定义组合结果行，等价于传入该引擎的显示名和 URL 模板。
    /// </summary>
    public static IReadOnlyList<TopBarSearchRow> Compose(
        IEnumerable<TopBarSearchCandidate> local,
        string query,
        TopBarSearchEngineInfo engine)
    {
        // Only the engine is checked for null here, because the other overload treats a null local
        // sequence or query as empty.
        ArgumentNullException.ThrowIfNull(engine);
        return Compose(local, query, engine.DisplayName, engine.UrlTemplate);
    }

    /// <summary>
    /// 先本地候选；无本地候选时，网址输入生成直达行，否则生成一个浏览器搜索卡片。
    /// </summary>
    public static IReadOnlyList<TopBarSearchRow> Compose(
        IEnumerable<TopBarSearchCandidate> local,
        string query,
        string? browserName = DefaultBrowserName,
        string? browserUrlTemplate = DefaultBrowserUrlTemplate)
    {
        var rows = new List<TopBarSearchRow>();

        // 本地项先显示：候选排序由外部维护，此处只做联合表展示。
        foreach (var candidate in local ?? [])
        {
            // App candidates with "shell:" paths get a fixed label. Every other path goes through
            // TopBarSearchRules.FormatLocation with 52.
            var subtitle = candidate.Kind == TopBarSearchItemKind.App &&
                candidate.Path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                ? "系统或商店应用"
                : TopBarSearchRules.FormatLocation(candidate.Path, 52);

            rows.Add(new TopBarSearchRow(
                TopBarSearchRowKind.Local,
                candidate.DisplayName,
                subtitle,
                candidate,
                BrowserUrl: null));
        }

        var typed = query?.Trim() ?? string.Empty;
        // An empty or whitespace query returns only the local rows, with no browser card.
        if (typed.Length == 0)
        {
            return rows;
        }

        // Explicit http(s) input ends here even when local rows exist. It adds at most the direct
        // row, and a URL that fails validation produces no search card either.
        if (HasExplicitHttpScheme(typed))
        {
            if (TryNormalizeDirectUrl(typed, out var explicitUrl, out var explicitHost))
            {
                rows.Add(new TopBarSearchRow(
                    TopBarSearchRowKind.Browser,
                    "打开网站 " + explicitHost,
                    explicitUrl + " · 在默认浏览器中打开",
                    Local: null,
                    BrowserUrl: explicitUrl));
            }

            return rows;
        }

        // For bare input, any local row suppresses both the direct row and the search card.
        if (rows.Count > 0)
        {
            return rows;
        }

        if (TryNormalizeDirectUrl(typed, out var directUrl, out var directHost))
        {
            rows.Add(new TopBarSearchRow(
                TopBarSearchRowKind.Browser,
                "打开网站 " + directHost,
                directUrl + " · 在默认浏览器中打开",
                Local: null,
                BrowserUrl: directUrl));

            return rows;
        }

        // A blank name or template produces no search card, so the result can be empty.
        if (string.IsNullOrWhiteSpace(browserName) ||
            string.IsNullOrWhiteSpace(browserUrlTemplate))
        {
            return rows;
        }

        // Only the title is shortened. A 40-character query shows its first 32 characters plus
        // "…", while the URL still carries all 40.
        var searchQuery = typed.Length > BrowserTitleQueryLimit
            ? typed[..BrowserTitleQueryLimit] + "…"
            : typed;
        rows.Add(new TopBarSearchRow(
            TopBarSearchRowKind.Browser,
            string.Format("用{0}搜索「{1}」", browserName, searchQuery),
            "在默认浏览器中打开",
            Local: null,
            BrowserUrl: BuildBrowserUrl(browserUrlTemplate, typed)));

        return rows;
    }

    /// <summary>
    /// URI 编码查询后把模板中的每个 {0} 占位符换成编码后的查询；无占位时保留原模板。
    /// </summary>
    /// <remarks>
    /// - 查询先 Trim 再 Escape，<c>%</c> 被编码为 <c>%25</c>，保证不会二次解释；
    /// - 只做字面 <c>{0}</c> 替换，不走 <c>string.Format</c>，模板中的其他花括号（如 <c>{name}</c>、<c>{1}</c>）原样保留，
    ///   不会触发 <see cref="FormatException" />；
    /// - <c>null</c> 或空模板返回空串作安全占位。
    /// </remarks>
    public static string BuildBrowserUrl(string? template, string query)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        // The query is escaped whether or not the template has a placeholder. Because % becomes
        // %25, an already-encoded query stays literal.
        var token = System.Uri.EscapeDataString((query ?? string.Empty).Trim());
        if (!template.Contains("{0}", StringComparison.Ordinal))
        {
            return template;
        }

        // Every occurrence of {0} receives the same encoded token.
        return template.Replace("{0}", token, StringComparison.Ordinal);
    }

    /// <summary>
    /// 最小安全夹紧：保证宽度加左右边距后优先留在所给可见工作区内；
    /// 极端小窗口或宽度超过可见区时返回可见左缘。
    /// </summary>
    public static int ClampHorizontalPixels(int anchorX, int widthPx, int workLeft, int workRight, int marginPx)
    {
        // 约束目标：workLeft + margin <= left <= workRight - width - margin。
        // 超宽或极小窗口直接锚定可见左缘。
        var minLeft = workLeft + marginPx;
        // Example: workLeft 0, workRight 1920, width 400 and margin 8 give minLeft 8 and maxLeft
        // 1512. With width 2000, maxLeft falls below minLeft and the result is 0, which is
        // workLeft without the margin.
        var maxLeft = workRight - widthPx - marginPx;
        if (maxLeft < minLeft)
        {
            return workLeft;
        }

        // The window is centred on the anchor using integer division. An anchor of 100 with width
        // 400 gives -100, which is clamped to 8.
        return Math.Clamp(anchorX - widthPx / 2, minLeft, maxLeft);
    }

    /// <summary>
    /// 仅标准 http(s) 被当作用户已给出的显式直达地址。
    /// 其他 scheme 不构成直达入口，调用方只把它当搜索文本。
    /// </summary>
    public static bool HasExplicitHttpScheme(string? input)
    {
        // The prefixes match the explicit branch of TryNormalizeDirectUrl, so Compose and that
        // method agree on which input counts as explicit.
        var text = input?.Trim();
        return text is { Length: > 0 } &&
            (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             text.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }


    private static bool IsLocalhostAddress(string text)
    {
        if (!text.StartsWith("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Index 9 is the length of "localhost". "localhost.com" and "localhostx" fail here and
        // fall through to the ordinary domain rules.
        return text.Length == "localhost".Length ||
            text[9] is '/' or '?' or '#' or ':';
    }

    private static string ExtractRawHost(string text)
    {
        var boundary = text.IndexOfAny(['/', '?', '#', ':']);
        return boundary >= 0 ? text[..boundary] : text;
    }

    private static string FormatDisplayHost(Uri uri)
    {
        return uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
    }
}
