namespace Fenneza.Media;

#region Sorting

/// <summary>The five ways one folder can be put in order.</summary>
public enum MediaSort { Name, Size, Modified, Duration, Custom }

#endregion
