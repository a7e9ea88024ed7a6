/// <summary>
/// Load outcomes where Failed is -1, leaving Empty 0, Partial 1 and Complete 2.
/// </summary>
public enum LoadState
{
	Failed = -1,
	Empty,
	Partial,
	Complete
}
