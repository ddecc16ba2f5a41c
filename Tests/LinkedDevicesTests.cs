/*
 * Takes one device through the linked-device store: Link returns a key that GetKey then gives
 * back, and Remove raises Revoked with the id, drops the device and marks it as removed. The store
 * writes to Settings.Default, which the other tests share.
 */
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using NUnit.Framework;

namespace Tests
{
    public class LinkedDevicesTests
    {
        [Test]
        public void LinkedDeviceIsListedWithItsKeyThenRemovedAndRefused()
        {
            var store = new LinkedDeviceStore(Settings.Default);
            string revoked = null;
            store.Revoked += id => revoked = id;

            var key = store.Link("phone-1", "Pixel", "direct");
            Assert.That(store.GetKey("phone-1"), Is.EqualTo(key));
            Assert.That(store.Sorted().Exists(d => d.DeviceId == "phone-1" && d.Name == "Pixel"));

            store.Remove("phone-1");
            Assert.That(revoked, Is.EqualTo("phone-1"));
            Assert.That(store.Get("phone-1"), Is.Null);
            Assert.That(store.IsRemoved("phone-1"));
        }
    }
}
