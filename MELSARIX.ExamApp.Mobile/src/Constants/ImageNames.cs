/*
 * Holds image file names as compile-time constants, so code can name an icon by a member rather
 * than a literal string. Each value is a .png file name, and all but Alarm carry the ic_ prefix.
 * Constants are copied into the code that uses them, so a changed value needs that code rebuilt.
 */
namespace MELSARIX.ExamApp.Mobile.Constants
{
    public static class ImageNames
    {
        public const string DetailArrow = "ic_keyboard_arrow_right.png";
        public const string Close = "ic_close.png";
        public const string AudioRecord = "ic_keyboard_voice.png";
        public const string Pause = "ic_pause.png";
        public const string PauseBlack = "ic_pause_black.png";
        public const string Stop = "ic_stop.png";
        public const string Check = "ic_check.png";
        public const string Add = "ic_add.png";
        public const string Play = "ic_play_arrow.png";
        public const string Delete = "ic_delete.png";
        public const string Edit = "ic_edit.png";
        public const string Info = "ic_info.png";
        public const string Speaker = "ic_volume_up.png";
        public const string Event = "ic_event_note.png";
        public const string History = "ic_history.png";
        public const string Alarm = "alarm.png";
    }
}
