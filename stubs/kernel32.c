/*
 * kernel32 の ini ファイル関数の代用品 (Windows 以外でのテスト用)。
 * ScanSnapProcessor.cs が DllImport する GetPrivateProfileString と
 * GetPrivateProfileInt の 2 つだけを持つ。Windows では本物の kernel32 を使う。
 * テストプロジェクトが gcc で libkernel32.dll.so としてビルドする。
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* 前後の空白を取り除く */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* [section] の key の値を value に入れる。見つかれば 1 */
static int find_value(const char *section, const char *key, const char *file, char *value, size_t size)
{
    char line[4096];
    int inSection = 0;
    int found = 0;
    FILE *fp = fopen(file, "r");
    if (fp == NULL)
        return 0;
    while (!found && fgets(line, sizeof(line), fp) != NULL)
    {
        char *s = trim(line);
        char *eq;
        if (*s == '[')
        {
            char *close = strchr(s, ']');
            if (close != NULL)
                *close = '\0';
            inSection = strcasecmp(trim(s + 1), section) == 0;
        }
        else if (inSection && (eq = strchr(s, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                snprintf(value, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(fp);
    return found;
}

int GetPrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpDefault,
                            char *lpReturnedString, unsigned int nSize, const char *lpFileName)
{
    char value[4096];
    size_t length;
    if (nSize == 0)
        return 0;
    if (!find_value(lpAppName, lpKeyName, lpFileName, value, sizeof(value)))
        snprintf(value, sizeof(value), "%s", lpDefault != NULL ? lpDefault : "");
    length = strlen(value);
    if (length > nSize - 1)
        length = nSize - 1;
    memcpy(lpReturnedString, value, length);
    lpReturnedString[length] = '\0';
    return (int)length;
}

unsigned int GetPrivateProfileInt(const char *lpAppName, const char *lpKeyName, int nDefault, const char *lpFileName)
{
    char value[4096];
    if (!find_value(lpAppName, lpKeyName, lpFileName, value, sizeof(value)))
        return (unsigned int)nDefault;
    return (unsigned int)strtol(value, NULL, 10);
}
