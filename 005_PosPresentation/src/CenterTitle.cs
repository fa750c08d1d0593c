/*
 * The product's name as the screens show it on their title button ("About Scribble").
 */
namespace Pos.Presentation;

/// <summary>The app's title, read by views through {x:Static}.</summary>
public static class CenterTitle
{
    public static string Value => "Scribble";
}
