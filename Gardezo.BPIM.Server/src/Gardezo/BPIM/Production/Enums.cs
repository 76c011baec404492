/*
 * Run status and outcome enums; Aborted appears in both as a separate, unrelated value.
 */
namespace Gardezo.BPIM.Production
{
	public enum Status
	{
		Waiting,
		ShowPrompt,
		Running,
		Aborted,
		Complete
	}

	public enum TestResult
	{
		Passed,
		Failed,
		Aborted
	}
}
