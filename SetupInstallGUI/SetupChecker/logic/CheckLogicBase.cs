/*
 * Base for asynchronous setup checks: Check first asks the subclass whether to skip. A skipped
 * check counts as a success with the message "Skipped", and ExecuteBody is not called. Otherwise,
 * the subclass's ExecuteBody supplies the result. ShowErrorIfFail is copied into each result, so
 * it decides how a failure is shown, separately from IsSuccess.
 */
namespace SetupChecker.logic
{
    public abstract class CheckLogicBase
    {
        protected CheckLogicBase()
        {
        }

        public string Name { get; protected set; }

        public bool ShowErrorIfFail { get; set; } = true;

        public async Task<CheckResult> Check()
        {
            if (await IsSkip())
            {
                return new CheckResult(true, "Skipped", "", ShowErrorIfFail);
            }

            return await ExecuteBody();
        }

        /// <summary>
        /// For synchronous subclasses, returns an already-completed task carrying the check's
        /// current ShowErrorIfFail.
        /// </summary>
        public Task<CheckResult> CreateCheckResultTask(bool isSuccess, string message, string instruction)
        {
            return Task.FromResult(new CheckResult(isSuccess, message, instruction, ShowErrorIfFail));
        }

        protected abstract Task<CheckResult> ExecuteBody();

        public abstract Task<bool> IsSkip();

        /// <summary>
        /// Immutable result; all values are fixed in the constructor.
        /// </summary>
        public class CheckResult
        {
            public CheckResult(bool isSuccess, string message, string instruction, bool showErrorIfFail)
            {
                IsSuccess = isSuccess;
                Message = message;
                Instruction = instruction;
                ShowErrorIfFail = showErrorIfFail;
            }

            public bool IsSuccess
            {
                get;
            }

            public string Message
            {
                get;
            }

            public string Instruction
            {
                get;
            }

            public bool ShowErrorIfFail { get; }
        }
    }
}
