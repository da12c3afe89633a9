/*
 * Runs the server side of one EtherNet/IP encapsulation connection as a state machine over two
 * fixed buffers. Remaining exposes the part of RequestBuffer still to be filled, and Receive is
 * told how many bytes arrived; it parses the 24-byte header, waits until the declared payload is
 * complete, then dispatches on the command code. Each handler writes its body after the header in
 * ResponseBuffer, WriteCommand writes the header, and Dispatch patches the length and exposes the
 * reply through Available while Next reports Reply. Flush returns to waiting for the next header.
 * RequestReplyData payloads are unwrapped from common packet format items and executed by the
 * CipServiceHost.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net;

using Pritador.Cip;
using Pritador.Cip.Serialization;
using Pritador.EthernetIp.Commands;
using Pritador.EthernetIp.Cpf;

namespace Pritador.EthernetIp;


public class EthernetIpServerProtocol
{
    /// <summary>
    /// Layout of a CIP Message Router request carried inside unconnected data.
    /// </summary>
    [CipSerializable]
    public ref struct MessageRouterRequest
    {
        public byte Service;
        public byte RequestPathSize;

        /// <summary>
        /// RequestPath's span is tied to RequestPathSize, which CIP counts in 16-bit words.
        /// </summary>
        [CipFieldRef(nameof(RequestPathSize), 2)]
        public ReadOnlySpan<byte> RequestPath;
        public ReadOnlySpan<byte> RequestData;

        /// <summary>
        /// Bit 7 of the service byte marks a response and the low 7 bits hold the code; for
        /// example, 0x8E gives ServiceCode 0x0E and IsResponse true.
        /// </summary>
        public byte ServiceCode => (byte)(Service & 0x7f);
        public bool IsRequest => ((Service >> 7) & 0x01) == 0;
        public bool IsResponse => ((Service >> 7) & 0x01) == 1;
    }
    [CipSerializable]
    public ref struct EmptyResponse
    {
        public byte Service;
        public byte Reserved;
        public ushort Status;
    }
    /// <summary>
    /// Message Router reply: the service with bit 7 set, a reserved byte, the general status, then
    /// additional status counted in words.
    /// </summary>
    [CipSerializable]
    public ref struct MessageRouterReply
    {
        public byte ReplyService;
        public byte Reserved;
        public byte Status;
        public byte AdditionalStatusSize;

        /// <summary>
        /// One unit of AdditionalStatusSize covers one 16-bit word; HandleUcmmRequest sets a size
        /// of 1 for a 2-byte extended error.
        /// </summary>
        [CipFieldRef(nameof(AdditionalStatusSize), 2)]
        public ReadOnlySpan<byte> AdditionalStatus;
        public ReadOnlySpan<byte> ResponseData;
    }
    /// <summary>
    /// Tells the caller whether to wait, read more data, send Available, or close.
    /// </summary>
    public enum ProtocolStatus
    {
        Wait = 1,
        InsufficientData = 2,
        Reply = 3,
        Close = 4
    }
    private enum ProtocolState
    {
        Wait,
        WaitingForHeader,
        WaitingForPayload,
        Dispatch,
        Close
    }

    /// <summary>
    /// Size of the encapsulation header that precedes every request and reply payload in the
    /// buffers.
    /// </summary>
    private const UInt16 HeaderLength = 24;

    /// <summary>
    /// Remaining is the slice of RequestBuffer still to be filled before the current header or
    /// payload is complete; Available is the reply ready to send and is empty after Flush.
    /// </summary>
    public Memory<Byte> Remaining { get; private set; }
    public Memory<Byte> Available { get; private set; }
    private Int32 ProtocolVersion { get; }
    private UInt32 SessionHandle { get; set; }
    private UInt64 SenderContext { get; set; }
    private ProtocolState State { get; set; }
    private Command CurrentCommand { get; set; }
    private EndPoint SourceEndpoint { get; set; }
    private TimeSpan IdleDuration { get; set; }
    private Stopwatch IdleTimer { get; set; }
    public CipServiceHost ServiceHost { get; }
    /// <summary>
    /// Each connection owns one request buffer and one response buffer of 0xFFFF bytes, reused for
    /// every message.
    /// </summary>
    private Memory<Byte> RequestBuffer { get; } = new Byte[0xFFFF];
    private Memory<Byte> ResponseBuffer { get; } = new Byte[0xFFFF];
    /// <summary>
    /// Starts out expecting a header in the first 24 bytes, with session handle 0 and the idle
    /// timer already running.
    /// </summary>
    public EthernetIpServerProtocol(CipServiceHost serviceHost, EndPoint sourceEndpoint, TimeSpan idleDuration, Int32 protocolVersion = 1)
    {
        ServiceHost = serviceHost;
        ProtocolVersion = protocolVersion;
        SessionHandle = 0;
        State = ProtocolState.WaitingForHeader;
        Remaining = RequestBuffer.Slice(0, HeaderLength);
        SourceEndpoint = sourceEndpoint;
        IdleDuration = idleDuration;
        IdleTimer = Stopwatch.StartNew();
    }

    /// <summary>
    /// Maps the state to what the caller should do next; only the Wait state runs the idle check,
    /// which can itself produce a reply.
    /// </summary>
    public ProtocolStatus Next() => State switch
    {
        ProtocolState.Close                  => ProtocolStatus.Close,
        ProtocolState.WaitingForHeader       => ProtocolStatus.InsufficientData,
        ProtocolState.WaitingForPayload      => ProtocolStatus.InsufficientData,
        ProtocolState.Dispatch               => ProtocolStatus.Reply,
        ProtocolState.Wait                   => Idle(),
        _ => throw new InvalidOperationException()
    };
    /// <summary>
    /// Count is used only while waiting for payload; in the header state, the 24 header bytes are
    /// taken as already present in RequestBuffer.
    /// </summary>
    public void Receive(Int32 count)
    {
        switch (State)
        {
            case ProtocolState.WaitingForHeader:
                // The state is switched before ReadCommand so that, if the payload is still
                // incomplete, HandleCommand leaves the machine waiting for payload.
                State = ProtocolState.WaitingForPayload;
                CurrentCommand = ReadCommand();
                HandleCommand();
                break;
            case ProtocolState.WaitingForPayload:
                // Advances past the bytes just received; once Remaining is empty, HandleCommand
                // processes the command.
                Remaining = Remaining[count..];
                HandleCommand();
                break;
        }
    }
    /// <summary>
    /// Returns Wait until IdleDuration has elapsed since construction or the last Flush, then
    /// prepares a Nop reply carrying four zero bytes.
    /// </summary>
    private ProtocolStatus Idle()
    {
        if (IdleTimer.Elapsed < IdleDuration) return ProtocolStatus.Wait;

        var writer = new CipWriter(ResponseBuffer.Span[HeaderLength..]);
        
        var nop = new Nop
        {
            Data = new Byte[] { 0, 0, 0, 0 }
        };

        WriteCommand(Nop.CommandCode, 0);
        CipSerializer.Serialize(ref nop, ref writer);
        Dispatch(ref writer);
        
        return ProtocolStatus.Reply;
    }

    private void HandleCommand()
    {
        // A zero-length payload leaves Remaining empty right after ReadCommand, so that command is
        // handled at once.
        if (Remaining.Length > 0) return; // wait to read all data

        // The reader covers exactly the declared payload, and the writer leaves the first 24
        // response bytes for WriteCommand.
        var reader = new CipReader(RequestBuffer.Span[HeaderLength..(HeaderLength + CurrentCommand.Length)]);
        var writer = new CipWriter(ResponseBuffer.Span[HeaderLength..]);

        // The exception propagates out of Receive before any reply is prepared.
        if (CurrentCommand.Status != 0) // Indicates an error occured with the command processing.
            throw new Exception(GetStatusMessage(CurrentCommand.Status));

        switch (CurrentCommand.CommandCode)
        {
            // Nop and unrecognised codes get no reply; Flush simply resets for the next header.
            case Nop.CommandCode:
                Flush();
                break;

            case RegisterSession.CommandCode:
                HandleRegisterSession(ref reader, ref writer);
                break;

            case ListIdentity.CommandCode:
                HandleListIdentity(ref reader, ref writer);
                break;

            case ListServices.CommandCode:
                HandleListServices(ref reader, ref writer);
                break;

            case RequestReplyData.CommandCode:
                HandleRequestReply(ref reader, ref writer);
                break;

            default:
                Flush();
                break;
        }
    }
    /// <summary>
    /// The request is read to consume its bytes, but its fields are not checked; the session handle
    /// is set to 1 and echoed in this and every later reply header.
    /// </summary>
    private void HandleRegisterSession(ref CipReader reader, ref CipWriter writer)
    {
        var request = new RegisterSession.Request();
        CipSerializer.Deserialize(ref request, ref reader);

        SessionHandle = 1;

        var response = new RegisterSession.Reply()
        {
            ProtocolVersion = 1,
            Options = 0
        };

        WriteCommand(RegisterSession.CommandCode, 0);
        CipSerializer.Serialize(ref response, ref writer);
        Dispatch(ref writer);
    }
    /// <summary>
    /// Answers with one fixed identity record whatever the request payload holds.
    /// </summary>
    private void HandleListIdentity(ref CipReader reader, ref CipWriter writer)
    {
        ImmutableArray<CipIdentity> identities =
        [
            new CipIdentity
            {
                EncapsulationProtocolVersion = 1,
                State = 0,
                Status = 0,
                DeviceType = 0,
                VendorId = 0,
                ProductCode = 0,
                ProductName = "ICS360.Fusion",
                RevisionMajor = 2,
                RevisionMinor = 20,
                SerialNumber = 0,
                SocketAddress = 0,
                SocketFamily = 0,
                SocketPort = 44818
            }
        ];
        var response = new ListIdentity.Reply()
        {
            Items = identities
        };

        WriteCommand(ListIdentity.CommandCode, 0);
        CipSerializer.Serialize(ref response, ref writer);
        Dispatch(ref writer);
    }
    /// <summary>
    /// Replies with whatever services the ServiceHost reports.
    /// </summary>
    private void HandleListServices(ref CipReader reader, ref CipWriter writer)
    {
        var services = ServiceHost.ListServices();
        var response = new ListServices.Reply
        {
            Services = services
        };

        WriteCommand(ListServices.CommandCode, 0);
        CipSerializer.Serialize(ref response, ref writer);
        Dispatch(ref writer);
    }
    /// <summary>
    /// Reads the interface handle, timeout and packet, takes the second common packet format item
    /// as the unconnected message, runs it through HandleUcmmRequest, and wraps the result in the
    /// same two-item layout.
    /// </summary>
    private void HandleRequestReply(ref CipReader reader, ref CipWriter writer)
    {
        #region DEAL WITH HEADER

        RequestReplyData.Request header = new();
        CipSerializer.Deserialize(ref header, ref reader);
        
        #endregion
        #region DEAL WITH PACKET ITEMS

        var payload = new CipReader(header.EncapsulatedPacket);
        // Skips the item count; exactly two items are then read.
        payload.ReadUInt16();
        
        CpfItem item1 = new();
        CpfItem item2 = new();

        // The first item is the address item, and its contents are not used.
        CipSerializer.Deserialize(ref item1, ref payload);
        CipSerializer.Deserialize(ref item2, ref payload);

        // Only unconnected data is handled; connected data or any other item type throws.
        if (item2.TypeId != CpfItemType.UnconnectedData)
            throw new NotSupportedException();

        #endregion
        #region HANDLE UCMM REQUEST

        var items = new CipReader(item2.Data);
        // The message starts 16 bytes in: 6 bytes for the interface handle and timeout, plus the
        // 10 bytes the packet writer puts before it.
        var message = writer.Offset(16);

        HandleUcmmRequest(ref items, ref message);

        #endregion
        #region PREPARE RESPONSE

        // Starts after the 4-byte interface handle and 2-byte timeout, then writes an item count
        // of 2, a null address item with length 0, and the unconnected data item header followed
        // by the message.
        var packet = writer.Offset(6);
        packet.WriteUInt16(2);
        packet.WriteUInt16(0);
        packet.WriteUInt16(0);
        packet.WriteUInt16((UInt16)CpfItemType.UnconnectedData);
        packet.WriteUInt16(message.Length);
        packet.WriteBytes(message.Span);

        var response = new RequestReplyData.Reply()
        {
            InterfaceHandle = 0,
            Timeout = 0,
            EncapsulatedPacket = packet.Span
        };

        WriteCommand(RequestReplyData.CommandCode, 0);
        CipSerializer.Serialize(ref response, ref writer);
        Dispatch(ref writer);

        #endregion
    }
    /// <summary>
    /// Decodes a Message Router request, lets ServiceHost execute it with the connection's source
    /// endpoint, and writes the Message Router reply header.
    /// </summary>
    private void HandleUcmmRequest(ref CipReader reader, ref CipWriter writer)
    {
        #region DESERIALIZE MESSAGE ROUTER REQUEST
         
        MessageRouterRequest request = new();

        CipSerializer.Deserialize(ref request, ref reader);
        
        #endregion
        #region EXECUTE REQUEST HANDLER

        var status = ServiceHost.Execute
        (
            SourceEndpoint, 
            request.ServiceCode,
            request.RequestPath, 
            request.RequestData,
            ref writer
        );

        #endregion
        #region WRITE RESPONSE

        // The reply service is the request code with bit 7 set, so 0x0E becomes 0x8E; Reserved
        // stays 0.
        var response = new MessageRouterReply
        {
            ReplyService = (Byte)(request.ServiceCode | 0x80),
            Status = (Byte)status.ErrorCode
        };

        // An ExtendedError of 0xFFFF means there is no extended error; otherwise its 2 bytes go
        // right after the 4-byte reply header and are counted as one word.
        if (status.ExtendedError != 0xFFFF)
        {
            var additionalStatus = writer.Offset(4);
            additionalStatus.WriteUInt16(status.ExtendedError);

            response.AdditionalStatusSize = 1;
            response.AdditionalStatus = additionalStatus.Span[..2];
        }

        CipSerializer.Serialize(ref response, ref writer);
        #endregion
    }
    /// <summary>
    /// Writes the 24-byte header with the stored session handle and the sender context echoed from
    /// the request. Its length stays zero until Dispatch patches it, so WriteCommand has to run
    /// before Dispatch.
    /// </summary>
    private void WriteCommand(UInt16 code, CipStatusCode status)
    {
        var command = new CipWriter(ResponseBuffer.Span[..HeaderLength]);

        var header = new Command
        {
            CommandCode = code,
            Status = (UInt16)status,
            SenderContext = SenderContext,
            SessionHandle = SessionHandle
        };
        CipSerializer.Serialize(ref header, ref command);
    }
    /// <summary>
    /// Patches the length at byte 2 of the header, after the 2-byte command code, and exposes
    /// header plus body; a 30-byte body, for example, gives a 54-byte Available.
    /// </summary>
    private void Dispatch(ref CipWriter writer)
    {
        var header = new CipWriter(ResponseBuffer.Span[..HeaderLength]);

        header.Seek(2);
        header.WriteUInt16(writer.Length);
    
        Available = ResponseBuffer[..(writer.Length + HeaderLength)];
        State = ProtocolState.Dispatch;
    }
    /// <summary>
    /// Parses the header, points Remaining at the declared payload length, and keeps the sender
    /// context so that replies return it unchanged.
    /// </summary>
    private Command ReadCommand()
    {
        var reader = new CipReader(RequestBuffer.Span[..HeaderLength]);
        Command command = default;
        CipSerializer.Deserialize(ref command, ref reader);

        Remaining = RequestBuffer.Slice(HeaderLength, command.Length);
        SenderContext = command.SenderContext;

        return command;
    }
    /// <summary>
    /// Only Flush leaves the Dispatch state, so it must follow a sent reply; it also clears
    /// Available and restarts the idle timer.
    /// </summary>
    public void Flush()
    {
        State = ProtocolState.WaitingForHeader;
        Remaining = RequestBuffer[..HeaderLength];
        Available = ResponseBuffer[..0];
        IdleTimer.Restart();
    }

    /// <summary>
    /// Builds readable text for a header status code; for example, 0x65 gives "Ethernet/IP Error
    /// 0x0065: " followed by the invalid length text, and unlisted codes read Reserved.
    /// </summary>
    private static String GetStatusMessage(UInt32 statusCode)
    {
        String message = $"Ethernet/IP Error 0x{statusCode:x04}: ";

        message += statusCode switch
        {
            0x0000 => "Success",
            0x0001 => "The sender issued an invalid or unsupported encapsulation command",
            0x0002 => "Insufficient memory resources in the receiver to handle the command. This often indicates an attempt to access a CIP resource that is unavailable, disabled, or is missing read/write access",
            0x0003 => "Poorly formed or incorrect data in the data portion of the encapsulation message",
            0x0064 => "An originator used an invalid session handle when sending an encapsulation message to the target",
            0x0065 => "The target received a message of invalid length",
            0x0069 => "Unsupported encapsulation protocol revision",
            _      => "Reserved"
        };
        return message;
    }
}
