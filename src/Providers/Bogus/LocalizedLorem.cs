/*
 * Supplies filler word lists for several Bogus locales and writes them into the shared Bogus
 * locale database as lorem.words, at most once per locale per process. Ensure looks the locale up
 * in its own table and records it. It then samples whether Bogus already gives non-English lorem
 * words for that locale, and only edits the database if it does not, all under a lock.
 */
using Bogus;
using Bogus.Bson;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

internal static class LocalizedLorem
{
    /// <summary>
    /// Keys must match Bogus locale codes exactly, because the comparison is ordinal and
    /// case-sensitive; each string is split on spaces into single words.
    /// </summary>
    private static readonly Dictionary<string, string[]> _words = new(StringComparer.Ordinal)
    {
        ["zh_CN"] = Split("我们 你们 他们 这个 那个 一些 可以 需要 已经 因为 所以 但是 如果 然后 开始 结束 工作 生活 学习 时间 朋友 家庭 世界 国家 城市 公司 产品 服务 市场 技术 经验 问题 方法 结果 计划 项目 管理 发展 质量 安全 环境 健康 教育 文化 历史 自然 旅行 户外 装备 选择 提供 提高 支持 使用 创造 分享 喜欢 重要 简单 美丽 新鲜 快乐"),
        ["zh_TW"] = Split("我們 你們 他們 這個 那個 一些 可以 需要 已經 因為 所以 但是 如果 然後 開始 結束 工作 生活 學習 時間 朋友 家庭 世界 國家 城市 公司 產品 服務 市場 技術 經驗 問題 方法 結果 計劃 專案 管理 發展 品質 安全 環境 健康 教育 文化 歷史 自然 旅行 戶外 裝備 選擇 提供 提高 支援 使用 創造 分享 喜歡 重要 簡單 美麗 新鮮 快樂"),
        ["uk"] = Split("люди час життя робота дім місто країна світ день ніч вода земля дорога гора ліс річка небо сонце друг сім'я книга слово голос рух шлях добро краса сила думка справа місце школа вулиця хліб подорож природа якість досвід послуга ринок проєкт розвиток безпека здоров'я культура історія вибір підтримка"),
        ["el"] = Split("άνθρωπος χρόνος ζωή δουλειά σπίτι πόλη χώρα κόσμος ημέρα νύχτα νερό γη δρόμος βουνό δάσος ποτάμι ουρανός ήλιος φίλος οικογένεια βιβλίο λέξη φωνή κίνηση μονοπάτι καλοσύνη ομορφιά δύναμη σκέψη υπόθεση μέρος σχολείο ψωμί ταξίδι φύση ποιότητα εμπειρία υπηρεσία αγορά έργο ανάπτυξη ασφάλεια υγεία πολιτισμός ιστορία επιλογή υποστήριξη"),
        ["ge"] = Split("ადამიანი დრო ცხოვრება სამუშაო სახლი ქალაქი ქვეყანა სამყარო დღე ღამე წყალი მიწა გზა მთა ტყე მდინარე ცა მზე მეგობარი ოჯახი წიგნი სიტყვა ხმა"),
        ["ne"] = Split("मान्छे समय जीवन काम घर शहर देश संसार दिन रात पानी माटो बाटो पहाड जङ्गल नदी आकाश घाम साथी परिवार किताब शब्द आवाज"),
    };

    private static readonly object _gate = new();
    /// <summary>
    /// Locales already handled, whether or not a list was installed. It is guarded by _gate because
    /// the Bogus database is global state.
    /// </summary>
    private static readonly HashSet<string> _done = new(StringComparer.Ordinal);

    internal static IEnumerable<string> Locales => _words.Keys;

    internal static void Ensure(string locale)
    {
        if (!_words.TryGetValue(locale, out var words)) return;
        lock (_gate)
        {
            // The locale is recorded before the check below, so a locale found to have its own
            // lorem is never sampled again.
            if (!_done.Add(locale)) return;
            if (HasOwnLorem(locale)) return;

            var database = global::Bogus.Database.GetLocale(locale);
            var wordArray = new BArray();
            foreach (var w in words) wordArray.Add(new BValue(w));

            // An existing lorem object keeps its other entries and only its word list is replaced.
            if (database.TryGetValue("lorem", out var existing) && existing is BObject lorem)
                lorem.Remove("words");
            else
                database.Add("lorem", lorem = new BObject());

            lorem.Add("words", wordArray);
        }
    }

    private static bool HasOwnLorem(string locale)
    {
        var english = ((BArray)global::Bogus.Database.Get("lorem", "words", "en", "en")).Cast<BValue>()
            .Select(v => v.StringValue).ToHashSet(StringComparer.Ordinal);
        var faker = new Faker(locale);
        // If all thirty sampled words appear in the English list, the locale is treated as falling
        // back to English filler. A single word outside that list counts as the locale's own
        // lorem.
        return Enumerable.Range(0, 30).Any(_ => !english.Contains(faker.Lorem.Word(), StringComparer.Ordinal));
    }

    private static string[] Split(string words)
        => words.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
