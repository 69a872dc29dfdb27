// Stand-in for fo-dicom 4's DicomClient (Dicom.Network.Client): the queued C-STORE requests are sent
// over one association by Debian's dcmtk storescu, and each request is answered from what storescu
// reports for its file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dicom.Network;

namespace Dicom.Network.Client
{
    public class DicomClient
    {
        private readonly List<DicomCStoreRequest> _requests = new List<DicomCStoreRequest>();
        private readonly string _host;
        private readonly int _port;
        private readonly string _callingAe;
        private readonly string _calledAe;
        private readonly int _associationRequestTimeoutInMs;

        /// <summary>
        /// The project asks for no TLS; storescu has its own release and linger handling.
        /// </summary>
        public DicomClient(string host, int port, bool useTls, string callingAe, string calledAe,
            int associationRequestTimeoutInMs, int associationReleaseTimeoutInMs, int associationLingerTimeoutInMs,
            int? maximumNumberOfRequestsPerAssociation)
        {
            // maximumNumberOfRequestsPerAssociation is ignored here. fo-dicom starts a new
            // association after that many requests, while this stub sends each transfer-syntax
            // group over one association, however many files it holds.
            _host = host;
            _port = port;
            _callingAe = callingAe;
            _calledAe = calledAe;
            _associationRequestTimeoutInMs = associationRequestTimeoutInMs;
        }

        /// <summary>
        /// Accepted: storescu proposes no asynchronous operations window, so requests go one at a
        /// time.
        /// </summary>
        public void NegotiateAsyncOps(int invoked, int performed)
        {
        }

        public Task AddRequestAsync(DicomCStoreRequest request)
        {
            lock (_requests) _requests.Add(request);
            return Task.FromResult(0);
        }

        public Task SendAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            DicomCStoreRequest[] requests;
            lock (_requests)
            {
                requests = _requests.ToArray();
                _requests.Clear();
            }
            if (requests.Length == 0) return Task.FromResult(0);

            return Task.Run(() => Send(requests, cancellationToken), cancellationToken);
        }

        private void Send(DicomCStoreRequest[] requests, CancellationToken token)
        {
            // storescu proposes one kind of transfer syntax for all its files, so the files are
            // sent in groups, one association per group, each proposing the files' own syntax
            // (uncompressed syntaxes are proposed along with it).
            var groups = new List<KeyValuePair<string, List<int>>>();
            for (int i = 0; i < requests.Length; i++)
            {
                var option = ProposeOption(requests[i].FileName);
                var group = groups.Find(g => g.Key == option);
                if (group.Value == null)
                {
                    group = new KeyValuePair<string, List<int>>(option, new List<int>());
                    groups.Add(group);
                }
                group.Value.Add(i);
            }
            foreach (var group in groups)
            {
                Send(requests, group.Key, group.Value.ToArray(), token);
            }
        }

        private static string ProposeOption(string file)
        {
            string uid;
            try
            {
                uid = DicomFile.Open(file).FileMetaInfo.TransferSyntax.UID.UID;
            }
            catch (Exception)
            {
                return "-x=";
            }
            switch (uid)
            {
                case "1.2.840.10008.1.2": return "-xi";
                case "1.2.840.10008.1.2.2": return "-xb";
                case "1.2.840.10008.1.2.1.99": return "-xd";
                case "1.2.840.10008.1.2.4.50": return "-xy";
                case "1.2.840.10008.1.2.4.51": return "-xx";
                case "1.2.840.10008.1.2.4.70": return "-xs";
                case "1.2.840.10008.1.2.4.80": return "-xt";
                case "1.2.840.10008.1.2.4.81": return "-xu";
                case "1.2.840.10008.1.2.4.90": return "-xv";
                case "1.2.840.10008.1.2.4.91": return "-xw";
                case "1.2.840.10008.1.2.5": return "-xr";
                default: return "-x=";
            }
        }

        private void Send(DicomCStoreRequest[] all, string propose, int[] indexes, CancellationToken token)
        {
            // storescu takes whole seconds, so the request timeout is rounded up: 1500 ms gives 2,
            // and 0 gives 1. fo-dicom applies the value in milliseconds.
            var timeout = Math.Max(1, (_associationRequestTimeoutInMs + 999) / 1000).ToString(CultureInfo.InvariantCulture);
            var args = new List<string> { "-v", "-nh", propose, "-aet", _callingAe, "-aec", _calledAe, "-to", timeout, "-ta", timeout, _host, _port.ToString(CultureInfo.InvariantCulture) };
            var requests = new DicomCStoreRequest[indexes.Length];
            var files = new string[indexes.Length];
            for (int i = 0; i < indexes.Length; i++)
            {
                requests[i] = all[indexes[i]];
                files[i] = Path.GetFullPath(requests[i].FileName);
                args.Add(files[i]);
            }

            var result = Dicom.Dcmtk.Run("storescu", args, token);

            // storescu logs "Sending file: <path>" before each file and "Received Store Response
            // (<status>)" after the peer answers it.
            var answers = new Dictionary<int, DicomStatus>();
            var current = -1;
            var next = 0;
            foreach (var raw in result.Item2.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var sending = line.IndexOf("Sending file: ", StringComparison.Ordinal);
                if (sending >= 0)
                {
                    var name = line.Substring(sending + "Sending file: ".Length);
                    current = Array.IndexOf(files, name, next);
                    if (current >= 0) next = current + 1;
                    continue;
                }
                var received = line.IndexOf("Received Store Response (", StringComparison.Ordinal);
                if (received >= 0 && current >= 0)
                {
                    var text = line.Substring(received + "Received Store Response (".Length);
                    answers[current] = text.StartsWith("Success", StringComparison.Ordinal) ? DicomStatus.Success : DicomStatus.ProcessingFailure;
                    current = -1;
                }
            }

            if (answers.Count == 0 && result.Item1 != 0)
                throw new IOException("storescu failed: " + result.Item2);

            for (int i = 0; i < requests.Length; i++)
            {
                var status = answers.TryGetValue(i, out var s) ? s : DicomStatus.ProcessingFailure;
                requests[i].OnResponseReceived?.Invoke(requests[i], new DicomCStoreResponse(status));
            }
        }
    }
}
