/*
 * Keeps a process-wide instance number that Parse reads from the command line; any number above 1
 * marks a test run and yields a suffix like "_instance3" and a window-title tag.
 */
using System;

namespace LorreMex
{
    /// <summary>
    /// --instance N 으로 실행된 테스트 인스턴스(2~9)인지. 인스턴스 1 은 일반 실행과 같다.
    /// </summary>
    public static class AppInstance
    {
        public static int Number { get; private set; } = 1;

        public static bool IsTest => Number > 1;

        public static string Suffix => IsTest ? "_instance" + Number : "";

        public static string TitleTag => IsTest ? $" [테스트 인스턴스 {Number}]" : "";

        public static void Parse(string[] args)
        {
            // The loop stops one short of the end, so a trailing --instance with no value is
            // ignored. A later valid pair overrides an earlier one, and values outside 1 to 9
            // leave Number unchanged.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--instance", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[i + 1], out var n) && n >= 1 && n <= 9)
                    Number = n;
            }
        }
    }
}
