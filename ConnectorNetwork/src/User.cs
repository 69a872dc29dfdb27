using Newtonsoft.Json;

namespace ConnectorNetwork
{
    // 사용자 정보를 담는 클래스
    public class User
    {
        public string AETitle { get; set; }
        public string IPAddress { get; set; }
        /// <summary>
        /// Any int, including zero or negatives, is stored unchecked.
        /// </summary>
        public int Port { get; set; }

        public User() : base() { }
    }
}
