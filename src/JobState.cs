/// <summary>
/// Lists job states; Invalid is -1, so Ok is 0 and Aborted is 10.
/// </summary>
public enum JobState
{
	Invalid = -1,
	Ok,
	Pending,
	Queued,
	Running,
	Paused,
	Resumed,
	Retrying,
	TimedOut,
	Cancelled,
	Finished,
	Aborted
}
