/*
 * Describes one change to a list of test steps as a Type string of "Add", "Delete", "Update",
 * "Move" or "Clear". The private constructor forces callers through the static factories, and each
 * factory fills only the fields its kind uses, leaving the rest null.
 */
namespace Gardezo.BpimCommon.Production;

public class TestStepEvent
{
    public string Type { get; private set; }

    public int? Id { get; private set; }

    public TestStep TestStep { get; private set; }

    public int? Position { get; private set; }

    private TestStepEvent()
    {
    }

    public static TestStepEvent NewAddEvent(TestStep testStep, int position)
    {
        return new TestStepEvent
        {
            Type = "Add",
            Id = testStep.Id,
            TestStep = testStep,
            Position = position
        };
    }

    /// <summary>
    /// Carries only the id, which may itself be null. No TestStep object is attached.
    /// </summary>
    public static TestStepEvent NewDeleteEvent(int? testStepId)
    {
        return new TestStepEvent
        {
            Type = "Delete",
            Id = testStepId
        };
    }

    public static TestStepEvent NewUpdateEvent(TestStep testStep)
    {
        return new TestStepEvent
        {
            Type = "Update",
            Id = testStep.Id,
            TestStep = testStep
        };
    }

    /// <summary>
    /// Carries the step's Id and the new position but not the step itself. The position comes first
    /// in this factory's parameters, unlike NewAddEvent.
    /// </summary>
    public static TestStepEvent NewMoveEvent(int position, TestStep testStep)
    {
        return new TestStepEvent
        {
            Type = "Move",
            Id = testStep.Id,
            Position = position
        };
    }

    /// <summary>
    /// Id, TestStep and Position are all null for a clear.
    /// </summary>
    public static TestStepEvent NewClearEvent()
    {
        return new TestStepEvent { Type = "Clear" };
    }
}
