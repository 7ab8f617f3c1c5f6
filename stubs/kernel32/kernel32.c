/* Stand-in for kernel32.dll's GetUserDefaultUILanguage, which Mono lacks off Windows: the Windows LANGID of the
   user's locale, taken from LC_ALL, then LC_MESSAGES, then LANG ("ll_TT.codeset@modifier"); English (0x0409)
   when none is set or the language is not in the table. SolneRen's build compiles it, and SolneRen.dll.config
   maps kernel32.dll to it. */
#include <stdlib.h>
#include <string.h>

#define MAKELANGID(primary, sub) ((unsigned short)(((sub) << 10) | (primary)))
#define LANG_CHINESE 0x04
#define SUBLANG_DEFAULT 0x01

static const struct { const char *code; unsigned short primary; } languages[] = {
    {"bg", 0x02}, {"zh", 0x04}, {"cs", 0x05}, {"da", 0x06}, {"de", 0x07}, {"el", 0x08}, {"en", 0x09},
    {"es", 0x0a}, {"fi", 0x0b}, {"fr", 0x0c}, {"hu", 0x0e}, {"it", 0x10}, {"ja", 0x11}, {"ko", 0x12},
    {"nl", 0x13}, {"nb", 0x14}, {"no", 0x14}, {"pl", 0x15}, {"pt", 0x16}, {"ro", 0x18}, {"ru", 0x19},
    {"hr", 0x1a}, {"sk", 0x1b}, {"sv", 0x1d}, {"tr", 0x1f}, {"sl", 0x24}, {"et", 0x25}, {"lv", 0x26},
    {"lt", 0x27},
};

/* Chinese sublanguages by territory; Chinese with none is 0x0004 (simplified). */
static const struct { const char *territory; unsigned short sub; } chinese[] = {
    {"TW", 0x01}, {"CN", 0x02}, {"HK", 0x03}, {"SG", 0x04}, {"MO", 0x05},
};

unsigned short GetUserDefaultUILanguage(void)
{
    static const char *variables[] = {"LC_ALL", "LC_MESSAGES", "LANG"};
    const char *locale = NULL;
    size_t i, length;

    for (i = 0; i < sizeof variables / sizeof *variables && locale == NULL; i++) {
        const char *value = getenv(variables[i]);
        if (value != NULL && *value != '\0') {
            locale = value;
        }
    }
    if (locale == NULL) {
        return MAKELANGID(0x09, SUBLANG_DEFAULT);
    }
    length = strcspn(locale, "_.@");
    for (i = 0; i < sizeof languages / sizeof *languages; i++) {
        if (strlen(languages[i].code) == length && strncmp(locale, languages[i].code, length) == 0) {
            break;
        }
    }
    if (i == sizeof languages / sizeof *languages) {
        return MAKELANGID(0x09, SUBLANG_DEFAULT);
    }
    if (languages[i].primary != LANG_CHINESE) {
        return MAKELANGID(languages[i].primary, SUBLANG_DEFAULT);
    }
    if (locale[length] == '_') {
        for (i = 0; i < sizeof chinese / sizeof *chinese; i++) {
            if (strncmp(locale + length + 1, chinese[i].territory, 2) == 0) {
                return MAKELANGID(LANG_CHINESE, chinese[i].sub);
            }
        }
    }
    return LANG_CHINESE;
}
