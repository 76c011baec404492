/*
 * Builds immutable step-change notices through static factories only, because the constructor and
 * every setter are private. Each factory tags Type with a fixed string and fills just the fields
 * that change needs, leaving the rest null. Every factory except NewClearEvent reads step.Id, so
 * passing a null step throws.
 */
using System;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Production
{
    public class StepEvent
    {
        #region Fields / Properties

        public string Type { get; private set; }

        public Int32? Id { get; private set; }

        public Step Step { get; private set; }

        public Int32? Position { get; private set; }

        #endregion

        #region Constructors

        private StepEvent()
        {
        }

        #endregion

        #region Methods

        public static StepEvent NewAddEvent(Step step, Int32 position)
        {
            return new StepEvent()
            {
                Type = "Add",
                Id = step.Id,
                Step = step,
                Position = position,
            };
        }

        /// <summary>
        /// Only Type and Id are set; Step and Position stay null.
        /// </summary>
        public static StepEvent NewDeleteEvent(Step step)
        {
            return new StepEvent()
            {
                Type = "Delete",
                Id = step.Id,
            };
        }

        public static StepEvent NewUpdateEvent(Step step)
        {
            return new StepEvent()
            {
                Type = "Update",
                Id = step.Id,
                Step = step,
            };
        }

        /// <summary>
        /// Takes position before step, the reverse of NewAddEvent's order, and leaves Step null, so
        /// a move carries only the Id and Position.
        /// </summary>
        public static StepEvent NewMoveEvent(Int32 position, Step step)
        {
            return new StepEvent()
            {
                Type = "Move",
                Id = step.Id,
                Position = position,
            };
        }

        public static StepEvent NewClearEvent()
        {
            return new StepEvent()
            {
                Type = "Clear",
            };
        }

        #endregion
    }
}
