using RalmeRio.Models;
using RalmeRio.Services;

namespace RalmeRio.ViewModels;

/// <summary>
/// Local copy of the pinned beta-notice news entry, rendered from the launcher
/// binary itself rather than fetched from the website.
///
/// The full structured body (headings, bullet lists, links) lives here, and the
/// <see cref="NewsItem"/> text string is left empty.
///
/// To change this notice: edit the paragraphs here and <see cref="OpenDate"/>.
/// Keep <see cref="English"/> and <see cref="Thai"/> section-for-section
/// identical so a player switching languages mid-read doesn't lose their place.
/// </summary>
public static class BetaNotice
{
    /// <summary>
    /// Hardcoded open date of the game's beta — <c>yyyy-MM-dd</c>. This is the
    /// single source of truth for <see cref="Item"/>'s date, independent of the
    /// machine's clock.
    /// </summary>
    public const string OpenDate = "2026-10-26";

    /// <summary>
    /// Static property initializers run in the order they appear in the file, so this list and Thai
    /// must stay declared above Item. Moved below it, they would still be null when Item is built,
    /// and the notice would get a null body and a null translation. The blocks appear in list
    /// order: greeting, an intro with its lead line, four numbered sections, then a bold sign-off
    /// whose "\n" puts the team name on its own line. The marketplace bullet is the only block that
    /// carries a link, and both lists take it from LauncherLinks.Marketplace.
    /// </summary>
    private static IReadOnlyList<NewsBlock> English { get; } = new NewsBlock[]
    {
        // Greeting + context line — the second paragraph carries a lead line,
        // so the whole notice stays one scrollable column rather than needing
        // a special layout.
        new NewsParagraph("Hello, adventurers! This is the Taskbar Fantasy team."),
        new NewsParagraph(
            "Thank you for joining the beta! Here is a quick guide to what you can play and how to get started. ",
            lead: "(The game is still in development, so some things may change before launch.)"),

        new NewsHeading("1. What you can play"),
        new NewsBulletList([
            "Jobs: every Class 1 job (Swordsman, Archer, Mage, Acolyte and Thief).",
            "Level cap: your heroes can reach Level 40.",
            new NewsBullet("Marketplace: try listing and selling your items. Beta trades are for testing only.", "Open the Marketplace ↗", LauncherLinks.Marketplace),
        ]),

        new NewsHeading("2. Getting started"),
        new NewsParagraph("Sign in → Create your hero → Farm for loot → Dismantle → Refine → Sell on the Marketplace"),
        new NewsBulletList([
            "Sign in with your Google account and create your first hero.",
            "Your party fights on your taskbar while you work, and brings back gear and materials.",
            "Dismantle gear you don't need to get materials.",
            "Refine your best gear to make it stronger.",
            "Sell what you don't need on the Marketplace.",
        ]),

        new NewsHeading("3. Help us shape the game"),
        new NewsBulletList([
            "Everything you play now helps us make Taskbar Fantasy better before launch.",
            "Tell us what feels too slow, too hard or too easy, and we will tune it.",
            "Found a bug? Tell us, and we will fix the ones that get in the way of play first.",
        ]),

        new NewsHeading("4. Come and talk to us"),
        new NewsParagraph("Share your feedback, bug reports and ideas in our Discord. A screenshot and a few words about what you were doing help us a lot. You can also look up every stage, monster and item on the wiki: game.example/wiki"),

        new NewsParagraph("Thank you for playing, and see you on the taskbar!\nThe Taskbar Fantasy team", bold: true),
    };

    /// <summary>
    /// This list mirrors English block for block: the same count, order and block types, and the
    /// same bullet count in each list. The job names, "Marketplace", "Class 1" and the wiki address
    /// stay in English, and "Dismantle" and "Refine" follow their Thai words in parentheses, so
    /// players match them to the in-game labels. When you edit the wiki address or the section
    /// numbers, change both lists together. Otherwise switching languages
    /// shows different links or headings.
    /// </summary>
    private static IReadOnlyList<NewsBlock> Thai { get; } = new NewsBlock[]
    {
        new NewsParagraph("สวัสดีนักผจญภัยทุกคน! ทีมพัฒนา Taskbar Fantasy เอง"),
        new NewsParagraph(
            "ขอบคุณที่มาร่วมทดสอบเบต้ากับเรา โพสต์นี้เป็นไกด์สั้นๆ ว่าตอนนี้เล่นอะไรได้บ้าง และเริ่มต้นยังไง ",
            lead: "(เกมยังอยู่ระหว่างพัฒนา บางอย่างอาจเปลี่ยนก่อนเปิดตัวจริง)"),

        new NewsHeading("1. ในเบต้านี้เล่นอะไรได้บ้าง"),
        new NewsBulletList([
            "อาชีพ: อาชีพ Class 1 ทั้งหมด (Swordsman, Archer, Mage, Acolyte และ Thief)",
            "เลเวลสูงสุด: ฮีโร่เก็บเลเวลได้ถึง Lv. 40",
            new NewsBullet("Marketplace: ลองตั้งขายไอเทมของคุณได้ การซื้อขายช่วงเบต้าเป็นการทดสอบเท่านั้น", "เปิด Marketplace ↗", LauncherLinks.Marketplace),
        ]),

        new NewsHeading("2. เริ่มเล่นยังไง"),
        new NewsParagraph("ล็อกอิน → สร้างฮีโร่ → ฟาร์มหาของ → ย่อยของ (Dismantle) → ตีบวก (Refine) → ขายใน Marketplace"),
        new NewsBulletList([
            "ล็อกอินด้วยบัญชี Google แล้วสร้างฮีโร่ตัวแรก",
            "ปาร์ตี้ของคุณจะสู้อยู่บนทาสก์บาร์ระหว่างที่คุณทำงาน แล้วเก็บอุปกรณ์กับวัตถุดิบกลับมาให้",
            "ย่อยอุปกรณ์ที่ไม่ใช้แล้ว เพื่อเอาวัตถุดิบ",
            "ตีบวกอุปกรณ์ชิ้นเด่นให้แกร่งขึ้น",
            "ของที่ไม่ใช้ เอาไปตั้งขายใน Marketplace ได้",
        ]),

        new NewsHeading("3. มาช่วยกันทำให้เกมดีขึ้น"),
        new NewsBulletList([
            "ทุกการเล่นของคุณช่วยให้เราทำ Taskbar Fantasy ให้ดีขึ้นก่อนเปิดตัวจริง",
            "ตรงไหนรู้สึกช้าไป ยากไป หรือง่ายไป บอกเราได้เลย เราจะปรับให้",
            "เจอบั๊กเมื่อไหร่ แจ้งเราได้ เราจะรีบแก้จุดที่ทำให้เล่นต่อไม่ได้ก่อน",
        ]),

        new NewsHeading("4. มาคุยกับเรา"),
        new NewsParagraph("ฟีดแบ็ก แจ้งบั๊ก หรือไอเดียต่างๆ ส่งมาได้ที่ Discord ของเรา แนบภาพหน้าจอและเล่าสั้นๆ ว่าตอนนั้นทำอะไรอยู่ จะช่วยเราได้มาก ดูข้อมูลด่าน มอนสเตอร์ และไอเทมทั้งหมดได้ที่วิกิ: game.example/wiki"),

        new NewsParagraph("ขอบคุณที่มาเล่นด้วยกัน แล้วเจอกันบนทาสก์บาร์!\nทีม Taskbar Fantasy", bold: true),
    };

    /// <summary>
    /// The notice as a NewsItem, dated <see cref="OpenDate"/> verbatim, with the
    /// English blocks as its content and the Thai blocks as its translation.
    /// </summary>
    public static NewsItem Item { get; } = new(
        "News",
        "Beta notice",
        "[Beta Notice] Welcome to the Taskbar Fantasy Beta",
        OpenDate,
        string.Empty,
        "avares://RalmeRio/Assets/News/banner_patchnote.jpg",
        "https://discord.gg/INVITE_CODE",
        "Join our Discord",
        NewsKind.Article,
        "avares://RalmeRio/Assets/News/strip_patchnote.jpg",
        English,
        new NewsArticleText(
            "ประกาศเบต้า",
            "[ประกาศเบต้า] ยินดีต้อนรับสู่ Taskbar Fantasy Beta",
            Thai,
            "เข้าร่วม Discord",
            true));
}
