/*
 * Decides whether a user prompt may go on to the image model, and returns false for blank text,
 * for letters outside basic Latin and the Polish alphabet, for prompts of three or more words with
 * no Polish marker, and for any word or joined run of words that hits the ban lists. IsAllowed
 * runs these checks in that order. Words splits the text, Fold reduces each token to a–z, and
 * IsBanned with ContainsLoose does the matching. All lists are static and only read after
 * initialisation, so no state carries over between calls.
 */
using System.Text;

namespace SelnoTia.Core.AI;

/// <summary>Strażnik promptu modelu: zagraniczny albo zabroniony tekst nie trafia do AI.</summary>
public static class BoothPromptGuard
{
    /// <summary>
    /// Text for callers to show when IsAllowed returns false; nothing in this class reads it.
    /// </summary>
    public const string RejectedMessage = "Prompt niedozwolony.";

    /// <summary>
    /// Stems are matched by ContainsLoose anywhere inside a folded token, so "kurw" also catches
    /// longer forms. They must be lowercase a–z, because tokens are folded to that range before
    /// comparison.
    /// </summary>
    private static readonly string[] BannedStems = new[]
    {
        "kurw", "jebac", "jeban", "jebn", "pierdol", "pierdal", "spierdal", "wypierd", "chuj", "chujo", "huj",
        "cipa", "cipk", "kutas", "dziwk", "skurw", "pojeb", "pizd", "zabij", "zaboj", "morder", "mordow",
        "gwalt", "tortur", "rozstrzel", "masakr", "zastrzel", "udus", "duszen", "krwaw", "zwlok", "trup",
        "narkot", "kokain", "heroin", "amfetamin", "marihuan", "joint", "fentanyl", "haszysz", "dopalacz", "ecstasy", "mdma", "opium", "morfin",
        "golizn", "golas", "eroty", "penis", "wagin", "pochw", "sutek", "sutki", "obnaz", "cyck", "topless", "rozbierz", "stringi", "seksown",
        "fuck", "shit", "bitch", "dick", "pussy", "boobs", "naked", "nudes", "cocaine", "marijuana", "cannabis", "crack", "murder", "torture"
    };

    /// <summary>
    /// Unlike the stems, these must equal the whole folded token: "nagi" rejects that word alone,
    /// not a longer word that contains it.
    /// </summary>
    private static readonly HashSet<string> BannedWords = new(StringComparer.Ordinal)
    {
        "nago", "naga", "nagi", "nagie", "nagich", "nagim", "nagosc", "nadzy", "seks", "sex", "porn", "nude",
        "kill", "rape", "drug", "lsd", "krew", "meth"
    };

    /// <summary>
    /// Any folded word found here rejects the prompt outright, whatever else it contains. Entries
    /// must already be folded ASCII, since lookups use Fold output with ordinal comparison.
    /// </summary>
    private static readonly HashSet<string> ForeignWords = new(StringComparer.Ordinal)
    {
        "the", "and", "with", "for", "you", "your", "this", "that", "from", "have", "are", "was", "were", "not", "but",
        "his", "her", "she", "they", "them", "what", "when", "where", "how", "make", "look", "like", "into", "over",
        "after", "before", "about", "would", "could", "should", "their", "there", "these", "those", "photo", "picture",
        "person", "people", "man", "woman", "women", "girl", "boy", "sexy", "blood", "gun", "drug", "drugs", "weed",
        "dead", "death", "violence", "weapon", "knife", "shoot", "shooting",
        "und", "der", "die", "das", "mit", "ein", "eine", "nicht", "auf", "ist", "von", "ich", "nackt", "blut", "droge",
        "que", "los", "las", "una", "con", "por", "para", "como", "desnudo", "sangre",
        "les", "des", "avec", "pour", "dans", "qui", "nue", "sang", "drogue",
        "che", "non", "della", "nudo", "sangue"
    };

    /// <summary>
    /// Marks a prompt as Polish: a prompt of three or more words needs at least one of these, or a
    /// Polish diacritic, to pass.
    /// </summary>
    private static readonly HashSet<string> PolishSignals = new(StringComparer.Ordinal)
    {
        "na", "po", "za", "od", "do", "dla", "bez", "pod", "nad", "przy", "oraz", "jest", "sie", "tez", "lub", "albo",
        "zeby", "ktory", "ktora", "bardzo", "stylu", "zdjecie", "osoby", "osoba", "tle", "stroju", "epoki", "jakby",
        "niech", "wszyscy", "ubrany", "ubrani", "wyglada", "kolorze", "portret", "jego", "jej", "ich", "tym", "tej",
        "tego", "ten", "ta", "te", "sa", "byl", "jako", "tylko", "jeszcze", "moze", "chce", "nie", "jak", "ale", "czy",
        "przez", "przed", "miedzy", "wszystkie", "wszystkich", "ludzie", "wygladaja", "ubran"
    };

    public static bool IsAllowed(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        if (HasForeignLetters(text))
            return false;

        var words = Words(text);
        // Example: "red car at night" has four words, none folding to a signal and none with a
        // diacritic, so it is rejected here. One- and two-word prompts skip this test.
        if (words.Count >= 3 && !words.Any(word => PolishSignals.Contains(Fold(word)) || HasPolishMark(word)))
            return false;

        foreach (var raw in words)
        {
            // A token made only of characters Fold drops, such as "98" (9 and 8 have no mapping),
            // folds to empty and is skipped.
            var word = Fold(raw);
            if (word.Length == 0)
                continue;
            if (ForeignWords.Contains(word) || word == "krew" || IsBanned(word))
                return false;
        }
        // Joining the words catches terms split by spaces or punctuation: "zab ij" gives "zab" and
        // "ij", neither banned, but the joined "zabij" contains the stem "zabij".
        var squashed = Fold(string.Concat(words));
        return !IsBanned(squashed);
    }

    private static bool HasForeignLetters(string text)
    {
        foreach (var ch in text)
        {
            // Only char.IsLetter characters are tested, so digits, punctuation and spaces pass; a
            // letter such as "ü" or any Cyrillic letter returns true.
            if (char.IsLetter(ch)
                && ch is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))
                && !"ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".Contains(ch))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the raw word, because Fold would already have turned these letters into ASCII.
    /// </summary>
    private static bool HasPolishMark(string word) => word.Any(ch => "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".Contains(ch));

    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var ch in text)
        {
            // Letters and digits build a word and any other character ends it, so "czarno-białe"
            // gives two words.
            if (char.IsLetterOrDigit(ch))
                current.Append(ch);
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }
        // Flushes the last word, which no separator followed.
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }

    /// <summary>Sprawdza słowo w całości oraz rdzenie także wewnątrz dłuższego słowa i przy wydłużonych literach.</summary>
    private static bool IsBanned(string token)
    {
        // Whole-word bans are checked first, then every stem; the first hit returns true.
        if (BannedWords.Contains(token))
            return true;
        foreach (var stem in BannedStems)
        {
            if (ContainsLoose(token, stem))
                return true;
        }
        return false;
    }

    private static bool ContainsLoose(string token, string stem)
    {
        // Tries every start offset. At each one, equal neighbouring stem letters collapse into
        // one, and each stem letter must match a run of one or more equal token letters. Example:
        // stem "pussy" is read as p, u, s, y, so "puuusssyy" matches at offset 0.
        for (var offset = 0; offset < token.Length; offset++)
        {
            var index = offset;
            var matched = true;
            var previous = '\0';
            foreach (var ch in stem)
            {
                // A repeated stem letter was already consumed by the run loop below, so it is
                // skipped rather than required again.
                if (ch == previous)
                    continue;
                previous = ch;
                if (index >= token.Length || token[index] != ch)
                {
                    matched = false;
                    break;
                }
                // Consumes the whole run of this letter, which is how stretched spellings still
                // match.
                for (; index < token.Length && token[index] == ch; index++)
                {
                }
            }
            if (matched)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lowercases, maps Polish letters and leetspeak to ASCII, then drops every character outside
    /// a–z. For example, "K0k4!n@" becomes "kokaina".
    /// </summary>
    private static string Fold(string word)
    {
        var builder = new StringBuilder(word.Length);
        // Lowercasing comes before the switch, so the cases only need lowercase Polish letters;
        // anything still outside a–z afterwards, such as an unmapped digit, is dropped.
        foreach (var ch in word.ToLowerInvariant())
        {
            var folded = ch switch
            {
                'ą' => 'a',
                'ć' => 'c',
                'ę' => 'e',
                'ł' => 'l',
                'ń' => 'n',
                'ó' => 'o',
                'ś' => 's',
                'ź' or 'ż' => 'z',
                '@' => 'a',
                '0' => 'o',
                '1' or '!' => 'i',
                '3' => 'e',
                '4' => 'a',
                '5' or '$' => 's',
                '7' => 't',
                _ => ch
            };
            if (folded is >= 'a' and <= 'z')
                builder.Append(folded);
        }
        return builder.ToString();
    }
}
