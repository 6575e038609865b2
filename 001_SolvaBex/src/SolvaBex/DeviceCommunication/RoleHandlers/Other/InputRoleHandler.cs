/*
 * Turns a device's input-change message into button and joystick state and publishes it. Each
 * message sets three button flags from one bitmask byte and up to two joysticks from pairs of
 * bytes, then submits all three values and logs them.
 */
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using System.Numerics;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.input)]
    public class InputRoleHandler : BASE_DeviceRoleHandler
    {
        public InputRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {

        }

        /// <summary>
        /// Both start at 0.5, 0.5 until the first message with joystick data arrives; after that
        /// the handler writes values in the range -1 to 1.
        /// </summary>
        public Subscribable<Vector2> joystick1 = new Subscribable<Vector2>(new Vector2(0.5f, 0.5f));
        public Subscribable<Vector2> joystick2 = new Subscribable<Vector2>(new Vector2(0.5f, 0.5f));
        /// <summary>
        /// The handler changes this object's fields in place and then submits it.
        /// </summary>
        public Subscribable<InputButtonSet> buttons = new Subscribable<InputButtonSet>(new InputButtonSet());

        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_INPUT_CHANGE, null)]
        public void HandleInputMessage(DeviceMessageGroup.Message message)
        {
            message.ResetReader();

            // Bit 0 is A, bit 1 is B and bit 2 is Start; the other bits are not read, and X, Y,
            // Select, LB and RB are not set here.
            byte buttons = message.ReadByte();
            // Counts the bytes after the button byte as X/Y pairs. Example: a messageSize of 5
            // gives 2 joysticks, 4 gives 1 with the last byte unread, and 1 gives none.
            int joystickData = (message.messageSize - 1) / 2;
            this.buttons.Value.buttonA = (buttons & 0x01) != 0;
            this.buttons.Value.buttonB = (buttons & 0x02) != 0;
            this.buttons.Value.buttonStart = (buttons & 0x04) != 0;
            if (joystickData >= 1)
            {
                // Each axis maps byte b to (b - 127) / 127, clamped: 0 gives -1, 127 gives 0, and
                // 255 gives 128/127, clamped to 1. Arguments are read left to right, so the first
                // byte is X.
                joystick1.Value = new Vector2(Math.Clamp(((int)message.ReadByte() - 127) / 127f, -1f, 1f), Math.Clamp(((int)message.ReadByte() - 127) / 127f, -1f, 1f));
            }
            if (joystickData >= 2)
            {
                joystick2.Value = new Vector2(Math.Clamp(((int)message.ReadByte() - 127) / 127f, -1f, 1f), Math.Clamp(((int)message.ReadByte() - 127) / 127f, -1f, 1f));
            }
            // All three values are submitted even when a joystick was absent from the message;
            // that joystick keeps its previous value.
            this.buttons.SubmitChanges();
            joystick1.SubmitChanges();
            joystick2.SubmitChanges();
            MasterLogger.Info("Input received from " + device.Name + ". Joystick 1: " + joystick1.Value.ToString() + ", Joystick 2: " + joystick2.Value.ToString() + ", Buttons: " + this.buttons.Value.ToString(), "HandleInputMessage");

        }
    }
    /// <summary>
    /// Button flags for an input device; ToString lists all eight for the log line.
    /// </summary>
    public class InputButtonSet
    {
        public bool buttonA = false;
        public bool buttonB = false;
        public bool buttonX = false;
        public bool buttonY = false;
        public bool buttonStart = false;
        public bool buttonSelect = false;
        public bool buttonLB = false;
        public bool buttonRB = false;

        public override string ToString()
        {
            return $"A: {buttonA}, B: {buttonB}, X: {buttonX}, Y: {buttonY}, Start: {buttonStart}, Select: {buttonSelect}, LB: {buttonLB}, RB: {buttonRB}";
        }
    }
}
