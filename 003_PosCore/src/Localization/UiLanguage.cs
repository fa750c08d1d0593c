/*
 * Lists the two languages the user interface can show.
 */
namespace Pos.Core.Localization;

public enum UiLanguage { English, Urdu }
