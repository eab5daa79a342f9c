using System;

namespace ServerApi.SmartPhone
{
    /// <summary>
    /// A phone paired with this app on the server.
    /// </summary>
    public struct Device
    {
        public string Id { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public DateTime PairedTime { get; set; }

        public override string ToString()
        {
            return $"{{ Id: {Id}, Model: {Model}, Name: {Name}, PairedTime: {PairedTime} }}";
        }
    }
}
