/*
 * Holds the current and next steps of a user wizard, both starting at welcome. Callers read and
 * set either one freely, and no transition rules are checked here.
 */
namespace FUCntr {
    class UserWizard {
        private USER_WIZARD wizardstate;
        private USER_WIZARD nextwizardstate;

        public UserWizard() {
            wizardstate = USER_WIZARD.welcome;
            nextwizardstate = USER_WIZARD.welcome;
        }

        public USER_WIZARD State {
            get { return wizardstate; }
            set { wizardstate = value; }
        }

        public USER_WIZARD NextState {
            get { return nextwizardstate; }
            set { nextwizardstate = value; }
        }
    }

    enum USER_WIZARD {
        welcome,
        HID_Test,
        HID_Problem,
        DownloadingPermition,
        startDownloading,
        startDownloading2,
        startDownloading3,
        Error,
        Completed,
        Exit,
        END
    }
}
