using Godot;

namespace VRCFT
{
    /// <summary>
    /// Sends each eye's gaze direction to the VRCFaceTracking module's OSC port on this machine
    /// </summary>
    public partial class VRCFTConsumer : VRChatConsumer
    {
        public const int ModulePort = 8889;
        private const string LeftEyeAddress = "/vrcft/eye/left/direction";
        private const string RightEyeAddress = "/vrcft/eye/right/direction";

        public VRCFTConsumer(string name = "VRCFT Consumer") : base(name, "127.0.0.1", ModulePort)
        {
        }

        protected override void SendGaze(OscClient oscClient, float leftPitch, float leftYaw, float rightPitch, float rightYaw)
        {
            oscClient.SendMessage(LeftEyeAddress, MemmapConsumer.AnglesToVector(leftPitch, leftYaw));
            oscClient.SendMessage(RightEyeAddress, MemmapConsumer.AnglesToVector(rightPitch, rightYaw));
        }
    }
}
