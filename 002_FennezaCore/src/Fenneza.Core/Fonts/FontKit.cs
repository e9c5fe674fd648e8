namespace Fenneza.Fonts;

/// <summary>The four font lanes.</summary>
public enum FontStyle { Gothic, Serif, Title, Hand }
