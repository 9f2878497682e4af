/*
 * Unit tests of network rules that need no cluster. They cover how the composite serialization
 * context resolves device types and how a DataFrame counts references to its pooled memory blocks.
 * They also cover how the parameters parser turns raw JSON numbers back into the types their
 * definitions declare. The last test checks how ManagerConnection fails a command on timeout or
 * when the link closes, using a loopback TcpListener on a free port as a far end that never
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Network.Communicator;
using Prirorio.Network.DataContracts;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Network.ResponseParsers;
using Xunit;

namespace Prirorio.Tests
{
    public class NetworkRulesTests
    {
        private static readonly INetSerializationContext Context =
            new CompositeSerializationContext(new DynamicSerializationContext(), new DefaultSerializationContext(null), null);

        private class Resolver : INetParametersDefinitionResolver
        {
            public DeviceParameterDefinition Definition;
            public DeviceParameterDefinition GetDefinition(DeviceId deviceId) => Definition;
        }

        [Fact]
        public void CompositeContextAsksLaterContextsFirstAndSkipsNulls()
        {
            Assert.Equal(typeof(Camera), Context.GetDeviceType(DefaultSerializationContext.CameraNetDeviceType));
            Assert.Equal(DefaultSerializationContext.CameraNetDeviceType, Context.GetNetDeviceType(typeof(Camera)));
            // An unknown net type 9 still gets a type, named UnknownDevice_9, which maps back to 9
            // and gets UnknownDeviceParameters.
            var unknown = Context.GetDeviceType(9);
            Assert.Equal("UnknownDevice_9", unknown.Name);
            Assert.Equal(9, Context.GetNetDeviceType(unknown));
            Assert.IsType<CameraParameters>(Context.CreateCaptureDeviceParameters(typeof(Camera), null));
            Assert.IsType<UnknownDeviceParameters>(Context.CreateCaptureDeviceParameters(unknown, null));
        }

        [Fact]
        public void DataFrameReturnsItsBlocksOnlyWhenTheLastReferenceIsReleased()
        {
            var pool = new MemoryManager(0);
            var blocks = new[] { pool.Pop(), pool.Pop() };
            blocks[0].Size = 3;
            blocks[1].Size = 2;
            var frame = new DataFrame(blocks);
            // The stream length is the sum of the block sizes: 3 + 2 = 5.
            Assert.Equal(5, frame.GetStream().Length);

            // One reference is added on top of the first, so the first Release leaves one and the
            // pool still lacks the blocks.
            Assert.True(frame.TryAddReference());
            frame.Release();
            Assert.DoesNotContain(pool.Pop(), blocks);
            frame.Release();
            Assert.Contains(pool.Pop(), blocks);
            // A fully released frame refuses new references.
            Assert.False(frame.TryAddReference());
        }

        [Fact]
        public void ParameterValuesGetTheirDefinitionsTypesBack()
        {
            var definition = new DeviceParameterDefinition(0, "root", "", false);
            definition.Children.Add(new BoolDeviceParameterDefinition(1, "on", "", false));
            definition.Children.Add(new StringDeviceParameterDefinition(2, "name", "", false));
            definition.Children.Add(new IpDeviceParameterDefinition(3, "ip", "", false));
            var camera = new DeviceId(3, typeof(Camera));
            // Values are written as raw longs and a double, the form JSON gives them.
            var body = SerializationUtils.ToJson(new List<NetPacketResponseDeviceParameters>
            {
                new NetPacketResponseDeviceParameters { DeviceId = camera, Parameters = { [1] = 1L, [2] = 0x4241L, [3] = 0x0100007FL, [4] = 2.5 } }
            }, Context);

            var request = new NetPacketDeviceParametersSet { DefinitionResolver = new Resolver { Definition = definition } };
            // The parser reads the definitions through the request's DefinitionResolver.
            var values = ((List<NetPacketResponseDeviceParameters>)new DeviceParametersResponseParser().Parse(body, (uint)body.Length, request, Context)).Single();

            Assert.Equal(camera, values.DeviceId);
            Assert.Equal(true, values.Parameters[1]);
            // 0x4241 becomes "AB": the low byte 0x41 comes first.
            Assert.Equal("AB", values.Parameters[2]);
            Assert.Equal(IPAddress.Loopback, values.Parameters[3]);
            // Parameter 4 has no definition and keeps its double value.
            Assert.Equal(2.5, values.Parameters[4]);
        }

        [Fact]
        public async Task CommandFailsOnTimeoutAndWhenTheLinkDrops()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ManagerConnection Connect()
            {
                var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.Connect(listener.LocalEndpoint);
                // 200 ms for ordinary commands, so the first test times out quickly.
                var connection = new ManagerConnection(client, new UdpClient(), Context) { OperationTimeout = 200, LongOperationTimeout = 60000 };
                connection.Start();
                return connection;
            }

            var timedOut = Connect();
            var dropped = new TaskCompletionSource<bool>();
            timedOut.Disconnected += (sender, args) => dropped.TrySetResult(true);
            using (listener.AcceptTcpClient())
            {
                // The accepted socket never answers, so the status request throws
                // TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => timedOut.SendCommand(new NetPacketStatusRequest()));
                // A late reply would answer the next command, so the link is dropped.
                Assert.Same(dropped.Task, await Task.WhenAny(dropped.Task, Task.Delay(5000)));
            }

            // The command is pending when the accepted socket is closed, and it fails with
            // IOException.
            var pending = Connect().SendCommand(new NetPacketRecordingStop());
            listener.AcceptTcpClient().Close();
            await Assert.ThrowsAsync<System.IO.IOException>(() => pending);
            listener.Stop();
        }
    }
}
