/*
 * Declares the shared enums and the DataHandler delegate, which passes a DataPacket with its
 * sender. MCUParameterType, MCUParameterUserLevel and MCUListType are the values MCUParameter and
 * MCUFolder decode or store; CommunicationError names the outcomes of an exchange.
 */
using System;

namespace UsbHid
{
    public enum CommunicationError
    {
        NoError,
        BadHeaderSize,
        BadDataSize,
        ReadTimeout,
        WriteTimeout,
        WrongReplyCommand,
        WrongReplyOffset,
        ReceivedDataUnexpected,
        ReplyWithErrorSet

    }

    public delegate void DataHandler(object sender, DataPacket msg);

    public enum MCUParameterUserLevel
    {
        Dealer,
        Oem,
        Engineer,
        Protected
    }

    public enum MCUParameterType
    {
        Object,
        Number,
        Binary,
        Bool,
        FlashCode
    }

    public enum MCUListType
    {
        Regular,
        DeviceInfo,
        ErrorInfo,
        RegularPresetNotAllowed
    }

   
}
