using System;

namespace BoostPlusUpdater {
    /// <summary>
    /// The update failed and restoring the previous files failed too; both errors are kept.
    /// </summary>
    internal sealed class RollbackFailedException : Exception {
        public Exception RollbackFailure { get; private set; }

        public RollbackFailedException(Exception original, Exception rollbackFailure)
            : base("Обновление не применено, и предыдущие файлы восстановлены не полностью: " + original.Message, original) {
            RollbackFailure = rollbackFailure;
        }
    }
}
