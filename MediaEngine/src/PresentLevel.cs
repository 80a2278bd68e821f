/// <summary>
/// Eight present levels, numbered downward from 707 for Level1 to 700 for Level8.
/// </summary>
public enum PresentLevel {
    Level1 = 707,
    Level2 = 706,
    Level3 = 705,
    Level4 = 704,
    Level5 = 703,
    Level6 = 702,
    Level7 = 701,
    Level8 = 700,
}
