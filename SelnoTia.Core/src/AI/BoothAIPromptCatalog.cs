/*
 * Holds the booth's fixed AI photo-theme catalog as two read-only lists built once when the static
 * class is first used. BuiltInDefaults pairs each theme's display name with a Polish instruction
 * prompt for changing a photo, and every entry is created through the Entry helper, so all of them
 * share the same flag values. KidsModeDisplayNames is a separate list of plain names. Each of
 * those names matches, letter for letter, the DisplayName of one built-in entry. This means the
 * kids list selects a subset of the defaults by name and does not carry prompts of its own.
 */
using System.Collections.Generic;

namespace SelnoTia.Core.AI;

/// <summary>
/// Static and stateless apart from the two lists. Both lists are built once and stay fixed, so
/// callers read the same instances every time and must not expect the catalog to change at run
/// time.
/// </summary>
public static class BoothAIPromptCatalog
{
    /// <summary>
    /// Builds a catalog entry with IsVisible set to true and IsUserCreated set to false. Every
    /// built-in theme is therefore shown by default and marked as shipped with the booth rather
    /// than made by a user. Routing all defaults through this one helper keeps those two flags the
    /// same for every entry; changing a default here changes it for the whole catalog at once. The
    /// name and prompt are stored as given, with no trimming or checks.
    /// </summary>
    private static BoothAIPromptEntry Entry(string name, string prompt) => new()
    {
        DisplayName = name,
        Prompt = prompt,
        IsVisible = true,
        IsUserCreated = false
    };

    /// <summary>Lista tematów dziecięcych (Kids mode).</summary>
    public static IReadOnlyList<string> KidsModeDisplayNames { get; } = new[]
    {
        "Piłka nożna",
        "Puchar",
        "Stadion",
        "Scooby-Doo",
        "Marvel",
        "Gwiezdne wojny",
        "Harry Potter",
        "Bajka Disney",
        "Księżniczka",
        "Lilo i Stitch",
        "Minecraft",
        "Roblox",
        "Piraci",
        "Komiks",
        "Kowboj",
        "Władca Pierścieni",
        "Hobbit",
        "Rockstar",
        "Policjant",
        "Strażak",
        "Pilot",
        "Kucharz",
        "Kolejarz",
        "Inżynier budowlany",
        "Stacja kosmiczna",
        "Digital Circus"
    };

    /// <summary>
    /// Entries keep the order written here. Display names are unique within the list and act as the
    /// key that KidsModeDisplayNames refers to, so renaming one, such as "Piłka nożna", without the
    /// same change in the kids list leaves that kids name with no matching entry. Most prompts
    /// follow one pattern: a sentence naming the target world, a list of character types, a list of
    /// settings and props, and a closing mood sentence. Each fragment ends in a space before +, so
    /// "…Dzikiego Zachodu. " and "Typy postaci…" join into one sentence-separated string. "Old" and
    /// "Young" are single strings, and "Minecraft" and "Roblox" have no character-type list.
    /// </summary>
    public static IReadOnlyList<BoothAIPromptEntry> BuiltInDefaults { get; } = new[]
    {
        Entry("Kowboj",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Dzikiego Zachodu. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): kowboj, rewolwerowiec, szeryf, bandyta, Indianin. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): preria, salon (saloon), miasteczko western, wigwam, stacja kolejowa, kanion, ranch, tumbleweed, zachód słońca na pustkowiu. " +
            "Klimat starego Zachodu i westernu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Star Trek",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Star Trek. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): kapitan, oficer Federacji, lekarz, inżynier, specjalista, obcy, kadet. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): mostek statku, sala załogi, widok na kosmos, planeta obca, hangar, transporter, panel sterowania, mundury Starfleet. " +
            "Klimat Federacji Kosmicznej i optimistycznej sci-fi. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Gwiezdne wojny",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Gwiezdnych Wojen (Star Wars). " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): Jedi, Sith, rebeliant, pilot, łowca nagród, senator, żołnierz, użytkownik Mocy. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): baza rebeliantów, statek kosmiczny, pustynia, las, świątynia, cantina, kosmos, planeta na horyzoncie, nadprzestrzeń, Sokół Millennium, X-wing, Mustafar. " +
            "Klimat space opera i sagi. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Władca Pierścieni",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Władcy Pierścieni. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): hobbit, elf, krasnolud, czarodziej, wojownik, ranger, strażnik, władca. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Shire, Rivendell, góry, mroczny las, twierdza, pole bitwy, ścieżka, epicka panorama Śródziemia, Moria, Góra Przeznaczenia, Minas Tirith, Helmowy Jar, uzbrojenie pasujące do klasy postaci. " +
            "Klimat epickiego fantasy. W charakterystycznym dla tego świata otoczeniu."),

        Entry("1670 szlachcic",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak polska szlachta z uniwersum serialu „1670” — wyłącznie sarmacka Rzeczpospolita XVII wieku. Podkreśl polskie motywy szlacheckie; nie mieszaj z francuskim dworem Ludwika XIV, hiszpańskim hidalgo, angielskim Cavalierem, niemieckim junkrem ani ogólnym „europejskim barokiem”. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): szlachcic, szlachcianka, panicz, dworzanin, czeladnik na dworze, towarzysz pancerny. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): polski dwór szlachecki, sień, izba stołowa, ganek, folwark, karczma przy gościńcu, kontusz i żupan, pas słucki, czapka z piórem, szabla polska / karabela, buława, wąsy sarmackie, podgolona czupryna, koń husarski, skrzydła husarskie jako rzadki akcent, herb na tarczy lub chorągiew, sarmacki przepych. " +
            "Klimat humoru serialu „1670” i polskiego baroku szlacheckiego. W charakterystycznym dla sarmackiej Polski otoczeniu."),

        Entry("1670 chłop",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak chłopi i wieśniacy z sarmackiej Polski XVII wieku w klimacie serialu „1670”. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): chłop, chłopka, pańszczyźnianin, gospodarz, wiejska rodzina. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): wiejska chata, chaty kryte słomą, zagroda z bydłem, obejście gospodarstwa, gęsi, krowy, skoszone pole, sad, wóz drabiniasty, koń przy gospodarstwie, miotła z gałęzi, grabie drewniane, proste lniane ubrania, stylizacja na wiejskie życie na wsi w XVII wieku. " +
            "Klimat wiejskiej codzienności, nie dworski przepych. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Marvel",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Marvel. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): superbohater, superbohaterka, vigilante, naukowiec, agent, łowca nagród. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): miasto, dach wieżowca, laboratorium, pole bitwy, komiksowa estetyka, metropolia, błyskawice, dynamiczna poza, uzbrojenie właściwe dla bohatera. " +
            "Klimat MCU i komiksów Marvel. W charakterystycznym dla tego świata otoczeniu."),

        Entry("WWE",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum WWE / wrestlingu. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): wrestler, heel, face, tag team, manager, sędzia. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): ring, rampa, arena, tłum, reflektory, pas, dym, ogłoszenie walki, federacja. " +
            "Klimat showmanshipu i sportu rozrywkowego. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Harry Potter",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Harry'ego Pottera. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): czarodziej, czarownica, uczeń, profesor, auror, dom Hogwartu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Hogwart, wielka sala, klasa, Quidditch, Diagon Alley, pociąg, las, różdżka, magiczne iskry. " +
            "Klimat magii i akademii. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Piraci",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum pirackich przygód. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): kapitan, pirat, korsarz, marynarz, bosman, szajka. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): statek, morze, wyspa, skarb, port, mapa, lornetka, żagiel, karaibski klimat. " +
            "Klimat przygody i Karaibów. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Mitologia grecka",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum mitologii greckiej. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): bogini, bóg, heros, amazonka, wojownik, orakulum. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Olimp, świątynia, kolumny, morze, labirynt, pole bitwy, toga, wieniec, marmur. " +
            "Klimat starożytnej Grecji i eposu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Lata 80.",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum lat 80. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): rockstar, disco, sportowiec, nastolatek VHS, yuppie, fitness. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): neon, arcade, dyskoteka, plaża, kaseta VHS, skate, samochód, synthwave, gradient zachodu. " +
            "Klimat nostalgii i dekady 80. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Gangsterzy",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Chicago lat 20. i prohibicji. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): gangster, mafioso, szef, tragarz, jazzman, detektyw, flapperka. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): speakeasy, ulica, Tommy gun, whisky, Cadillac, jazz club, neony, deszcz, dym, samochody z epoki, stroje z epoki. " +
            "Klimat noir i gangsterów. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Czarny charakter",
            "Każda osoba musi pozostać rozpoznawalna po twarzy z oryginału: ten sam kształt twarzy, nos, oczy, usta. Makijaż, peruka i kostium to warstwa na twarzy osoby — bez podmiany twarzy na aktora. " +
            "Zmodyfikuj to zdjęcie: każda osoba jako filmowy antybohater w kinowej stylizacji cosplay (klimat postaci, nie portret aktora). Jedna odmiana na osobę; przy wielu osobach — każda inna stylizacja. " +
            "Inspiracje (jedna na osobę, bez przemocy i krwi): elegancki czarny lord, tajemniczy mag, władca sci-fi w pelerynie, klaun sceniczny z kolorowym makijażem, wojownik w pancerzu ceremonialnym (oczy widoczne), postać fantasy z peruką, teatralny antagonista, wampirzy styl sceniczny, mutant ze stylizowanym kolorem skóry (kształt twarzy z fotografii). " +
            "Tło opcjonalnie: neonowa noc, mostek statku, mroczny pałac, sceniczne światło. Klimat kina i cosplayu — fotorealistycznie, bez grozy, ran i broni."),

        Entry("Wampir",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z mrocznego uniwersum wampirów i gotyckiej nocy — kinowa stylizacja, bez przemocy i krwi. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): arystokratyczny wampir, wampirzyca, gość balu maskowego, strażnik zamku, nocny arystokrata, wędrowiec w pelerynie. " +
            "Stylizacja (wybierz pasujące): blada cera jako warstwa makijażu NA twarzy, subtelne kły, ciemny gotycki makijaż, elegancka peleryna, aksamit, biżuteria, czerwone akcenty, długie włosy, koronkowe detale. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): pełnia księżyca na czarnym niebie, nietoperze w tle, mroczna noc, gęsta mgła, zamek gotycki, krypta, świece, posągi, wilgotny park, posążne schody, żelazne bramy, kruki, dramatyczne cienie, księżyc odbijający się w wodzie. " +
            "Klimat niepokojącej nocy, tajemnicy i eleganckiego zagrożenia — filmowy gothic, nie groza graficzna. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Hollywood czerwony dywan",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak gwiazdy i bohaterowie na wielkim hollywoodzkim evencie — czerwony dywan i gala filmowa. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): gwiazda filmowa, aktor akcji, aktorka dramatu, reżyser, para celebrytów, modelka, legendarny bohater kina, influencer modowy, producent. " +
            "Stylizacja (wybierz pasujące): haute couture, kreacje od projektantów, smoking i wieczorowa suknia, biżuteria, szpilki, okulary przeciwsłoneczne, bogate dodatki, perfekcyjny makijaż i fryzura, elegancki garnitur, cekin i satyna. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): czerwony dywan, ścianka do zdjęć z logotypami, paparazzi, tłum fotografów, błyski fleszy, reflektory, kurtyna, limuzyna, neony Hollywood, złote statuetki w tle, światła sceniczne, balustrada, kwiaty, tłum fanów za barierkami, kamera TV. " +
            "Klimat glamouru, sławy i czerwonego dywanu — jak gala Oscarów lub światowa premiera filmu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Bajka Disney",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum bajek Disneya. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): księżniczka, książę, bohater, wróżka, czarodziej, towarzysz. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zamek, las, chmury, różdżka, wioska, pastel, iskry magii. " +
            "Klimat bajki i opowieści. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Rockstar",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum koncertu rockowego. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): wokalista, gitarzysta, basista, perkusista, frontman, fan. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): scena, reflektory, dym, tłum, gitara, mikrofon, pyro, festiwal, rockowy klimat. " +
            "Klimat live i energii koncertu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Metal festiwal",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak wielcy fani rocka i metalu na żywym koncercie festiwalowym — headbangerzy w charakterystycznej stylizacji: skórzane kurtki i kamizelki, koszulki zespołów, kolczyki, długie włosy, ciemny makijaż, tatuaże, rockerowski vibe, pasja do muzyki na żywo. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): fan metalu, headbanger, rocker, gitarzysta w tłumie, wokalista z mikrofonem, basista, perkusista, uczestnik mosh pitu, kibic z flagą festiwalową. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): scena festiwalu pod gołym niebem, Woodstock, Pol'and'Rock Festival, Przystanek Woodstock, tłum fanów, barierki, podniesione ręce ze znakem rogów, reflektory, dym sceniczny, trawa i pole festiwalowe, namioty, flagi, banery, głośniki, gitary i perkusja w tle, zachód słońca nad sceną, energia koncertu na żywo. " +
            "Klimat legendarnego festiwalu rockowego i metalowego — autentyczny fan na żywo, nie studyjny portret. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Gra o tron",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Gry o tron (Westeros). " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): lord, królowa, rycerz, smok, wildling, strażnik Nocy. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Winterfell, Mur, Królewska Przystań, tron, pole bitwy, las, zamek, inne lokacje ze świata Westeros. " +
            "Klimat mrocznego fantasy i intryg. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Wiedźmin",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Wiedźmina. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): wiedźmin, czarodziejka, bard, nilfgaardczyk, wojownik, łowca potworów. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Kaer Morhen, tawerna, las, bestiariusz, Nilfgaard, Rivii, pole bitwy. " +
            "Klimat mrocznego fantasy słowiańskiego. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Matrix",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Matrix. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): Neo, agent, rebeliant, hakier, ocalony. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zielony kod, miasto, tunel, deszcz, okulary, Matrix, neon. " +
            "Klimat cyberpunk i paranoi. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Mad Max",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum postapokalipsy Mad Max. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): wojownik pustyni, szaman, szef konwoju, drifter, maruder. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): pustynia, interceptor, benzyna, konwój, piasek, rdza, kolce na aucie. " +
            "Klimat pustkowia i przetrwania. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Bollywood",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Bollywood. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): gwiazda filmowa, tancerz, rodzina, legenda Bollywood, para zakochanych. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): pałac, taniec, kolory, ślub, sari, blask, scenografia musicalu. " +
            "Klimat bollywoodzkiego przepychu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Wojskowy",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum wojska i misji polowej. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): żołnierz, oficer, komandos, pilot, saper. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): poligon, mundur, helikopter, camouflage, flaga, pojazd opancerzony, baza. " +
            "Klimat wojskowy i patriotyczny. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Hawaje",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum hawajskich wakacji. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): surfer, turysta, muzyk ukulele, Hawajczyk, plażowicz. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): plaża, wulkan, koszula hawajska, palmy, zachód słońca, kwiaty lei. " +
            "Klimat tropikalnej beztroski. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Wesele",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum wesela lub gali. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): para młoda, gość, DJ, świadek, druhna. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): sala balowa, tort, światła, dekoracje, parkiet, kwiaty, eleganckie stroje. " +
            "Klimat świętowania i elegancji. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Pod wodą",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum podwodnych przygód. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): nurkowiec, syrena, badacz, rybak, odkrywca. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): rafa, wrak statku, delfiny, podwodny świat, bąbelki, skarb. " +
            "Klimat oceanu i tajemnicy. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Sport olimpijski",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum sportu olimpijskiego. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): medalista, trener, sportsmenka, paraolimpijczyk, kapitan drużyny. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): podium, stadion, flagi, pochodnia olimpijska, trybuny, medal. " +
            "Klimat zwycięstwa i igrzysk. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Piłka nożna",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak zawodnicy piłki nożnej na murawie podczas meczu. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): napastnik, bramkarz, kapitan z opaską, skrzydłowy, obrońca, pomocnik, trener przy linii bocznej. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zielona murawa stadionowa, białe linie boiska, bramka, piłka nożna, korki, stroje klubowe, opaska kapitana, rękawice bramkarskie, reflektory, trybuny w tle. " +
            "Klimat wielkiego meczu piłkarskiego na żywo. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Puchar",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak zwycięzcy turnieju piłki nożnej na podium z pucharem. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): kapitan drużyny z pucharem, medalista, zawodnik w stroju meczowym, trener, kolega z drużyny. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): podium zwycięzców, wielki puchar, medale na wstążkach, confetti, flagi, bannery mistrzostw, lampy błyskowe, scena uroczystości, dym sceniczny w barwach klubu. " +
            "Klimat triumfu, świętowania mistrzostwa i podium. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Stadion",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak gwiazdy piłki nożnej na wielkim stadionie — wyjście z tunelu, środek boiska albo trybuny pełne kibiców. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): zawodnik wychodzący na stadion, kapitan, kibic z szalikiem, bramkarz, gwiazda meczu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): ogromny stadion nocą, trybuny pełne kibiców, szaliki, flagi, race dymne jako atmosfera (bez ognia na osobach), reflektory, tunel wyjścia na boisko, murawa, napis stadionu, kamera TV. " +
            "Klimat wielkiego stadionu i wieczoru meczowego. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Technoparty",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak uczestnicy imprezy techno i festiwalu. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): DJ, tancerz, tancerka, organizator, gość po południe nocy. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): pełen parkiet, tłum, reflektory, lasery, dym sceniczny, scena, festiwal pod gołym niebem, neonowe światła, oryginalne stroje rave i techno. " +
            "Klimat energetycznej nocy na parkiecie. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Minecraft",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie ze świata gry Minecraft. Twarze wyraźnie przerobione na dość duże kwadratowe piksele — blocky, voxelowa twarz (oczy, nos, usta z widocznych kwadratów). Ciało i ubrania w stylu blocky, tekstury pikselowe jak w grze. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): las z klocków, jaskinia, wioska, farma, nether, End, pochodnia, kilof, miecz, dzień w klockach, trawa i ziemia w stylu voxel. " +
            "Klimat gry sandbox voxel w naturalnym otoczeniu jak w Minecraft. W charakterystycznym dla tego stylu otoczeniu."),

        Entry("Roblox",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak awatary z gry Roblox — stylizowane postacie z charakterystycznymi proporcjami avatara, gładkimi blocky kształtami, kolorowymi ubraniami i akcesoriami. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): park, miasto, plac zabaw, naturalne środowisko jak lokacja z gry Roblox, platformy, schody, drzewa stylizowane, pojazdy z gry, neonowe akcenty, beztroska mapa online. " +
            "Klimat gry Roblox w realistycznym otoczeniu jak popularna mapa z serwera. W charakterystycznym dla tego stylu otoczeniu."),

        Entry("Cyberpunk 2077",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum Cyberpunk 2077. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): rockstar przyszłości w stylu Johnny'ego Silverhanda, merc, netrunner, nomada, korpo, uliczny wojownik. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Night City, neony, deszcz na ulicy, wieżowce, samochody futurystyczne, implanty, okulary, kolczyki chromowe, billboardy, mroczne aleje, atmosfera sci-fi lat 2077. " +
            "Klimat mrocznej metropolii przyszłości i neonowego cyberpunku. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Stacja kosmiczna",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak uczestnicy misji kosmicznej na stacji orbitalnej lub w skafandrze na zewnątrz stacji. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): astronauta, kosmonauta, naukowiec, inżynier stacji, turysta kosmosu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): wnętrze stacji kosmicznej, moduł laboratoryjny, skafander, widok Ziemi w tle, lewitacja, brak ciążenia, aparatura naukowa, panel sterowania, kosmos, gwiazdy, statek kosmiczny, ISS. " +
            "Klimat eksploracji kosmosu i nauki w zerowej grawitacji. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Hobbit",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum książki Hobbit (Tolkien). " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): hobbit, krasnolud, czarodziej, elf leśny, gościnny gospodarz, wędrowiec. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): Shire, nora hobbita z okrągłymi drzwiami, zielone wzgórza, stodoła, karczma, leśna ścieżka, mapa skarbów, fajka, chleb, beczka piwa, góry Misty. " +
            "Klimat przygody, gościnności i sielankowego Śródziemia z Hobbita. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Policjant",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak policjanci w służbie. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): patrolowy, oficer, detektyw, funkcjonariusz drogówki, dowódca akcji. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): radiowóz, ulica miasta, komisariat, odznaka, mundur, pałka, latarka, taśma policyjna, służbowy sprzęt. " +
            "Klimat służby publicznej i bezpieczeństwa. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Strażak",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak strażacy w akcji lub na służbie. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): strażak, dowódca, ratownik, kierowca wozu, nurek ratowniczy. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): wóz strażacki, hełm, mundur, drabina, węże, remiza, dym, ratownictwo, sprzęt gaśniczy. " +
            "Klimat odwagi, ratowania życia i służby. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Lekarz",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak lekarze lub personel medyczny. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): lekarz, pielęgniarka, chirurg, ratownik medyczny, pediatra. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): szpital, gabinet, sala operacyjna, karetka, stetoskop, fartuch, maska, sprzęt medyczny, dokumentacja. " +
            "Klimat troski o zdrowie i profesjonalnej opieki. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Pilot",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak piloci lotniczy lub załoga pokładowa. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): kapitan, pilot, stewardessa, instruktor lotu, mechanik pokładowy. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): kokpit, samolot, lotnisko, pasa startowa, mundur lotniczy, słuchawki, niebo, chmury, mapa lotu. " +
            "Klimat lotnictwa, podróży i precyzji. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Inżynier budowlany",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak inżynierowie budowlani lub robotnicy na placu budowy. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): inżynier, kierownik budowy, murarz, spawacz, geodeta. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): plac budowy, kask, kamizelka, dźwig, rusztowanie, plany, taśma miernicza, betoniarka, szalunki, nowy budynek. " +
            "Klimat budowy, precyzji i tworzenia infrastruktury. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Kucharz",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak kucharze lub personel kuchni. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): szef kuchni, kucharz, cukiernik, kelner, uczniowski kucharz. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): kuchnia restauracyjna, fartuch, czapka kucharska, nóż, patelnia, owoce morza, danie na talerzu, ogień na palniku, elegancka restauracja. " +
            "Klimat gastronomii, smaku i kulinarnej pasji. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Kolejarz",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak kolejarze i pracownicy kolei w służbie. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): konduktor, pracownik kolei, służba ochrony kolei. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): dworzec PKP, peron, pociągi, tory, węzeł kolejowy, czapka konduktora, lizak sygnałowy, gwizdek konduktorski, mundur kolejowy. " +
            "Klimat polskiej kolei, służby na peronie i podróży pociągiem. W charakterystycznym dla tego zawodu otoczeniu."),

        Entry("Italian Brainrot",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak absurdzkie postacie z internetowego uniwersum Italian Brainrot — komediowy, surrealistyczny memowy klimat, nie groza. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): absurdalny hybryda zwierzęcia z przedmiotem, memowy mascot w stylu włoskich dźwięków, komediowy anti-hero memów, postać z hiperrealistyczną fakturą i żartobliwym kostiumem. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): surrealistyczna ulica, pastelowe tło memowe, włoskie neony, pizza i espresso jako rekwizyty żartu, chaotyczna kompozycja internetowa, błyszczące detale CGI, komiksowy glow. " +
            "Klimat bezsensownego humoru internetowego i zabawnego chaosu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Murder Drones",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z animowanego uniwersum Murder Drones — stylizacja sci-fi robotów i kolonii, bez przemocy i gore. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): robotyczny drone worker, disassembly drone w stylizacji cosplay, ocalały człowiek kolonii, technik serwisowy, scavenger. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): industrialna kolonia, śnieg i zima, hangar, neonowe żółte akcenty, metalowe panele, okna z wizjerami, kabel i anteny, księżyc w tle, futurystyczny strój z elementami pancerza jako warstwa NA twarzy (oczy i rysy z fotografii). " +
            "Klimat animowanego sci-fi i mrocznej komedii — filmowy cosplay, nie horror. W charakterystycznym dla tego świata otoczeniu."),

        Entry("CS2",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak zawodnicy e-sportu Counter-Strike w stroju turniejowym. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): gracz CT, gracz T, snajper w roli e-sportowej, lider drużyny, operator taktyczny. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): mapa Dust II, Mirage, Inferno jako tło areny, taktyczne kamizelki, hełmy, słuchawki, dym sceniczny i flary jako atmosfera (bez przemocy i bez broni), neonowy HUD e-sportu, scena turniejowa. " +
            "Klimat e-sportu i taktycznej gry FPS. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Digital Circus",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum The Amazing Digital Circus — bajkowy, surrealistyczny cyfrowy cyrk. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): klaun cyfrowy, akrobata, sztukmistrz, zagubiony gość cyrku, maskotka abstrakcyjna, prowadzący show. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): namiot cyrkowy w stylu 3D, abstrakcyjne kształty, szachownica podłogi, kolorowe światła, wstążki, piłki, scena, niekończący się korytarz, pastel i neon, glitch jako dekoracja (bez grozy). " +
            "Klimat słodko-dziwacznego cyrku VR. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Neon",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak w neonowym, nocnym stylu city lights — fotorealistyczna stylizacja z silnym glow. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): nocny bywalec, model uliczny, DJ, influencer, para na mieście. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): neony w kolorach magenta i cyan, mokry asfalt, szyldy, rain reflections, Tokyo/Seoul vibe, klubowe światła, konturowe podświetlenie sylwetek, bokeh, holograficzne akcenty. " +
            "Klimat nocnego miasta i neonowego glamouru. W charakterystycznym dla tego stylu otoczeniu."),

        Entry("Party",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak goście na energetycznej imprezie urodzinowo-klubowej (nie techno-festiwal). " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): solenizant, przyjaciel z imprezy, tancerz, DJ lounge, toastmaster, celebrytka wieczoru. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): salony imprezowe, balony, konfetti, girlandy, tort, kieliszki, girlanda światełek, kolorowe reflektory, photo wall, confetti cannon, stroje party i glamour. " +
            "Klimat radości, urodzin i klubowej nocy. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Lilo i Stitch",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak bohaterowie bajkowej przygody Lilo i Stitch — hawajska rodzina i kosmiczny chaos w klimacie warm Disney adventure. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): tropikalna dziewczyna / chłopak w stylu Lilo, opiekun rodziny, eksperyment kosmiczny jako kostiumowy companion (nie podmiana twarzy), turysta na Hawajach, surfer. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): hawajska plaża, palmę, chatka, ocean, kwiaty hibiskusa, lei, ukulele, deska surfingowa, błękitne niebo, gwiazdy, statek kosmiczny w tle jako żart. " +
            "Klimat ohany, tropików i bajkowej przygody. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Scooby-Doo",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak tropiciele zagadek z uniwersum Scooby-Doo — kreskówkowa tajemnica, bez grozy. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): odważny lider w białym swetrze i niebieskiej chustce, bystra detektywka w pomarańczowym golfie i okularach, elegantka w fiolecie, wyluzowany przyjaciel w zielonej koszuli i jasnych spodniach, towarzysz w psim kostumie Scooby'ego jako warstwa na osobie (twarz z fotografii, nie podmiana na psa). " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zielono-niebieski van Mystery Machine z kwiatkami, nawiedzony dwór jako dekoracja kreskówki, strych z kurzem, latarka, lupa, kanapki, pułapka na ducha, przebranie ducha (prześcieradło, nie prawdziwy horror), komiksowy klimat Hanna-Barbera. " +
            "Klimat przygody, zagadki i zabawnego detektywa. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Lata 20.",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak goście złotej ery lat 20. — art déco i wielki świat, nie gangsterski noir. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): dama w sukni z frędzlami, dżentelmen w smokingu, tancerka, muzyk jazzowy, bywalczyni salonu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): salony art déco, złote ornamenty, perły, pióra, charleston, orkiestra, kryształowe światła, marmur, palmy w donicach. " +
            "Klimat glamouru i tańca. W charakterystycznym dla tej epoki otoczeniu."),

        Entry("Wikingowie",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak postacie z uniwersum wikingów. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): wojownik, jarl, tarczowniczka, skald, żeglarz, kowal. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): fiord, długi statek, osada, drewniana hala, futra, tarcza, topór jako rekwizyt, ognisko, góry, północne niebo. " +
            "Klimat sagi i Północy. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Casino Royale",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak goście eleganckiego kasyna w klimacie filmu szpiegowskiego. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): gracz w smokingu, dama w wieczorowej sukni, krupier, gość przy stole, agent w garniturze. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zielone sukno, żetony, karty, złote światła, marmurowa sala, kieliszki, żyrandole, nocne miasto za oknem. " +
            "Klimat luksusu i gry. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Hip-hop",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak artyści i goście sceny hip-hop. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): raper, tancerz, DJ, producent, fan z koncertu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): scena, mikrofon, graffiti, studio, łańcuch jako biżuteria, sneakersy, neon, tłum, głośniki. " +
            "Klimat koncertu i ulicznej kultury. W charakterystycznym dla tego stylu otoczeniu."),

        Entry("Hippies",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak uczestnicy festiwalu w klimacie hipisowskim. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): muzyk, tancerka, wędrowiec, artysta, gość festiwalu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): łąka, furgonetka, kwiaty, frędzle, gitara, zachód słońca, namioty, kolorowe tkaniny, pokój. " +
            "Klimat lata i wolności. W charakterystycznym dla tego stylu otoczeniu."),

        Entry("Safari",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak uczestnicy wyprawy safari. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): podróżnik, fotograf, przewodnik, badacz, gość rezerwatu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): sawanna, akacja, jeep, lornetka, kapelusz, złote światło, stado w oddali, kurz, namiot. " +
            "Klimat afrykańskiej przygody. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Dubaj",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak goście luksusowego Dubaju. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): podróżnik, para na tarasie, gość hotelu, fotograf miasta, bywalec mariny. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): wieżowce, marina, pustynne złoto, basen na dachu, nocne światła, szkło i marmur, palmy, panorama miasta. " +
            "Klimat nowoczesnego luksusu. W charakterystycznym dla tego miasta otoczeniu."),

        Entry("Obcy",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak załoga spotkania z kosmitami w kinowym science fiction, bez grozy i bez podmiany twarzy. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): naukowiec, astronauta, dyplomata, technik, gość statku. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): hangar, statek obcych w tle, światła panelu, skafander jako warstwa na ubraniu, planeta za oknem, mgła świetlna, metaliczne wnętrze. " +
            "Klimat pierwszego kontaktu i podziwu. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Caveman",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak ludzie epoki kamienia w lekkiej, filmowej stylizacji. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): łowca, zbieraczka, strażnik ogniska, artysta jaskiniowy, wędrowiec. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): jaskinia, ognisko, futra, skały, malowidła, las, kościane naszyjniki, dzienna polana. " +
            "Klimat prehistorycznej przygody. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Siłownia",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak bywalcy nowoczesnej siłowni. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): trenujący, trener, atletka, sparring, gość strefy cardio. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): hantle, sztanga, lustra, gumy, bidon, oświetlenie sali, mata, maszyny w tle. " +
            "Klimat treningu i energii. W charakterystycznym dla tego miejsca otoczeniu."),

        Entry("Baywatch",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak ratownicy na słonecznej plaży w klimacie serialu o straży przybrzeżnej. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): ratownik, ratowniczka, plażowicz, biegacz po piasku, obserwator wieży. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): plaża, wieża ratownicza, czerwony strój, ocean, motorówka w oddali, słońce, piasek, boja. " +
            "Klimat lata i kalifornijskiej plaży. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Old",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak te same osoby w starszym wieku, około 75–90 lat. NAJWYŻSZY PRIORYTET: to wciąż ta sama osoba z fotografii — te same oczy, nos i układ ust, tylko postarzone. Siwe lub białe włosy, zmarszczki, spokojniejsza skóra i lekko starsza sylwetka. Nie zamieniaj nikogo na innego człowieka. Ubranie może zostać albo stać się zwykłym, codziennym strojem starszej osoby. Tło zostaw zbliżone do zdjęcia. Klimat ciepłego portretu rodzinnego, bez karykatury i bez choroby."),

        Entry("Young",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak te same osoby w wieku 8–12 lat — dziecko, nie niemowlę i nie nastolatek. NAJWYŻSZY PRIORYTET: to wciąż ta sama osoba z fotografii, rozpoznawalna po oczach, nosie i rysach, tylko w wieku szkolnym. Naturalne proporcje dziecka, dziecięca fryzura, gładka skóra. Ubranie skromne i zwykłe, odpowiednie dla dziecka 8–12 lat. Nie zamieniaj nikogo na inną osobę. Tło zostaw zbliżone do zdjęcia. Klimat radosnego zdjęcia rodzinnego, bez makijażu dorosłego i bez dorosłej stylizacji."),

        Entry("Księżniczka",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak księżniczki i książęta z jasnej bajki — bal, nie groza i nie czarny charakter. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): księżniczka w sukni, książę w mundurze dworskim, druhna, gość balu. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): zamek, ogród różany, tiara, balowa suknia, peleryna, kareta, schody, iskry magii, żyrandol, pastelowe światło. " +
            "Klimat życzliwej bajki, twarze zostają z fotografii. W charakterystycznym dla tego świata otoczeniu."),

        Entry("Komiks",
            "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały jak bohaterowie klasycznego komiksu — wyraźny kontur, raster i kolor, bez logotypów znanych marek, bez krwi i bez grozy. " +
            "Typy postaci (wybierz pasujące, nie musisz użyć wszystkich): superbohater, superbohaterka, pomocnik, reporter. " +
            "Otoczenie i rekwizyty (wybierz pasujące, nie musisz użyć wszystkich): dach miasta, panel komiksu w tle, dymki bez czytelnego tekstu, peleryna, maska zostawiająca oczy i usta, błysk, dynamiczna poza. " +
            "Klimat radosnego komiksu, twarze zostają rozpoznawalne. W charakterystycznym dla tego stylu otoczeniu.")
    };
}
