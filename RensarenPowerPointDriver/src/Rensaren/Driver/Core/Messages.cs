namespace Rensaren.Driver.Core {
    /// <summary>
    /// The shared drivers' operator-facing wording: the status row and the messages that depend on
    /// what the hub answered.
    /// </summary>
    public static class Messages {
        /// <summary>
        /// The status row's label. A warning outranks the state, and a version refusal is told
        /// apart from every other one, because only it asks the person to update.
        /// </summary>
        public static string StatusLabel(ConnectionState state, bool refusedForVersion, bool warning) {
            if (warning) return "Rensaren: внимание";
            switch (state) {
                case ConnectionState.Connecting: return "Rensaren: подключение…";
                case ConnectionState.Connected: return "Rensaren: подключено";
                case ConnectionState.NotFound: return "Rensaren: не найден";
                case ConnectionState.Refused:
                    return refusedForVersion ? "Rensaren: нужно обновление" : "Rensaren: отказано";
                default: return "Rensaren: не подключено";
            }
        }

        /// <summary>Why the hub refused this driver, said for the person.</summary>
        public static string Refused(HelloOutcome outcome, string version, DriverIdentity identity) {
            if (outcome.Reason == "version_mismatch")
                return "Эта версия надстройки (" + version + ") не подходит к запущенному Rensaren. "
                    + "Обновите Rensaren или надстройку и нажмите «Подключиться» ещё раз.";
            return "Rensaren не разрешил работу с " + identity.Subject
                + (string.IsNullOrEmpty(outcome.Reason) ? "." : ": " + outcome.Reason + ".");
        }

        /// <summary>
        /// A new document drops the verdict of an attempt that did not connect, since the person
        /// may have started or signed in to Rensaren meanwhile; a live or pending session stays.
        /// </summary>
        public static bool ForgetsAttemptOnNewDocument(ConnectionState state) {
            return state == ConnectionState.NotFound || state == ConnectionState.Refused;
        }

        /// <summary>The warning that stays on the status row when a batch could not be taken back.</summary>
        public static string RollbackFailed(string undoLabel, int applied) {
            return "Правку «" + undoLabel + "» не удалось откатить полностью: применённых шагов — "
                + applied + ". Проверьте документ и при необходимости отмените их вручную.";
        }
    }
}
