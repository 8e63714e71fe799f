using System.Globalization;

internal static class L {
  // Dutch when the UI language is Dutch, English everywhere else.
  public static string T(string nl, string en) {
    return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl" ? nl : en;
  }
}
