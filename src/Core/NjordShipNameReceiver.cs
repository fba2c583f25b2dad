using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// TextReceiver that reads and writes a ship's custom name.
    /// </summary>
    public class NjordShipNameReceiver : TextReceiver
    {
        readonly Ship _ship;

        public NjordShipNameReceiver(Ship ship)
        {
            _ship = ship;
        }

        public string GetText()
        {
            return NjordShipName.Get(_ship) ?? "";
        }

        public void SetText(string text)
        {
            NjordShipName.Set(_ship, text);
        }
    }
}
