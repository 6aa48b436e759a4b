/*
 * Holds fixed identifiers and lookup tables shared by the SMS integration: a logger name, entity
 * schema names, sets of status and communication-type Guids, and dictionaries that turn Guid keys
 * into SMPP-side enum values or UsingNumberTypes. StatusUpdater.UpdateBulkStatus compares its
 * status argument with BulkStatus fields to decide which date column to stamp. The dictionaries
 * are built once when the class is first used. Reading one with the indexer and a Guid it does not
 * list throws KeyNotFoundException, while TryGetValue returns false.
 */
using System;
using System.Collections.Generic;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration
{
    public static class BpmConstants
    {
        public static readonly string Logger = "SmsSenderLog";

        /// <summary>
        /// Entity schema names in the form BpmMacrosConstructor and BpmMacrosValidator take as
        /// schemaName, matching macros written as [#Contact.&lt;column path&gt;#].
        /// </summary>
        public static class Schema
        {
            public static readonly string Account = "Account";
            public static readonly string Contact = "Contact";
        }

        /// <summary>
        /// UpdateBulkStatus stamps SmrSendDueDate for Sent and Closed and SmrSendStartDate for
        /// Sending. Stopped and Planned change only SmrStatusId.
        /// </summary>
        public static class BulkStatus
        {
            public static readonly Guid Sent = new Guid("4262E538-3579-4EB3-AC2A-8845A01C17C6");
            public static readonly Guid Sending = new Guid("B42A8F67-72D1-4807-8ECC-A6B2A5CBEF70"); 
            public static readonly Guid Stopped = new Guid("40C28C11-125C-440A-879F-4115DBE980AA");

            public static readonly Guid Closed = new Guid("B4F03D5A-C5BA-40A3-B32F-49655CF73D1B");
            public static readonly Guid Planned = new Guid("8C248AB8-E46A-4544-B3A1-C89C5696E53E"); // Запланирована
        }

        /// <summary>
        /// Status Guids for single messages. They are values of the same kind StatusUpdater writes
        /// into SmrStatusId; they are not interpreted here.
        /// </summary>
        public static class SmsStatus
        {
            public static readonly Guid New = new Guid("36FC67C2-DCA2-47C5-9BF5-1165CF5C1C99");
            public static readonly Guid Sent = new Guid("4BB81E8E-8CAE-4E8B-8A1A-8C00FA1090BB");
            public static readonly Guid Queue = new Guid("B1C74BAF-B443-4534-9B80-B9E12FDFDE98");
            public static readonly Guid Delivered = new Guid("FDA8E71A-306B-4AF4-AF71-EE067EF46619");
            public static readonly Guid NotDelivered = new Guid("90CB2765-CA40-43FA-9F06-51627360166D");
            public static readonly Guid Rejected = new Guid("E0CB308E-AE9B-4FA9-91AE-4BBFAABBE0DA");
            public static readonly Guid Forbidden = new Guid("33C44372-DEB1-4745-9A76-5A6BDD9AC21B");
            public static readonly Guid PhoneIsEmpty = new Guid("8C0A8411-D27A-472D-96F2-2F5DB44AD23A");
            public static readonly Guid HasRead = new Guid("5E0D6C1B-3F57-4B8A-9C2E-7A41D0B6F913");
        }

        /// <summary>
        /// These Guids are also the keys of NumberTypesIds. Because this is a nested class, its
        /// fields are initialized on first access, so NumberTypesIds reads filled values wherever
        /// it is declared.
        /// </summary>
        public static class CommunicationType
        {
            public static readonly Guid Other = new Guid("21C0D693-9A52-43FA-B7F1-C6D8B53975D4");
            public static readonly Guid Mobile = new Guid("D4A2DC80-30CA-DF11-9B2A-001D60E938C6");
            public static readonly Guid Business = new Guid("3DDDB3CC-53EE-49C4-A71F-E9E257F59E49");
        }
        /// <summary>
        /// Maps exactly two Guids, to V33 and V34. Any other Guid has no interface version here.
        /// </summary>
        public static readonly Dictionary<Guid, InterfaceVersion> Versions = new Dictionary<Guid, InterfaceVersion>
        {
            { new Guid("CEDD5987-96A7-450E-90F3-C70C9DE3FEB6"), InterfaceVersion.V33 },
            { new Guid("783DDDE5-D4B5-460A-B5E4-6321F988FF6B"), InterfaceVersion.V34 },
        };

        /// <summary>
        /// Translates a stored Guid into the SMPP numbering plan indicator; five values are
        /// covered.
        /// </summary>
        public static readonly Dictionary<Guid, NumberingPlanIndicator> Npis = new Dictionary<Guid, NumberingPlanIndicator>
        {
            { new Guid("22B580AF-C52E-4FDE-BB60-B5625A44E2CF"), NumberingPlanIndicator.Unknown },
            { new Guid("552AE25D-1D98-46CE-84FE-27FBFCC69E76"), NumberingPlanIndicator.ISDN },
            { new Guid("F89A2483-0A01-4D39-81C0-32420EEA4309"), NumberingPlanIndicator.National },
            { new Guid("226DAD12-F9B6-40D4-8CE8-9EB2F546C405"), NumberingPlanIndicator.Data },
            { new Guid("7F2CBBA1-F1EC-4C4C-B415-562CC92F94F1"), NumberingPlanIndicator.Internet },
        };

        /// <summary>
        /// Translates a stored Guid into the SMPP type of number; seven values are covered.
        /// </summary>
        public static readonly Dictionary<Guid, TypeOfNumber> Tons = new Dictionary<Guid, TypeOfNumber>
        {
            { new Guid("6D2B1D02-ABAE-4CA6-83B1-567566645AA0"), TypeOfNumber.Unknown },
            { new Guid("D6570A0B-C26A-4D3D-9DA2-75098A79BA93"), TypeOfNumber.International},
            { new Guid("678784EF-9055-4274-AFA4-6AD5798F5AA6"), TypeOfNumber.National },
            { new Guid("4C9EE77F-6682-4D1A-BE5D-8BE37EBE4EDB"), TypeOfNumber.NetworkSpecific },
            { new Guid("8A63BEF8-4901-4D8B-B941-BC10B738764F"), TypeOfNumber.Subscriber },
            { new Guid("9B28161D-4754-4A4A-AAB2-5B0AD382399B"), TypeOfNumber.Alphanumeric },
            { new Guid("CACC65F6-8D81-495F-8EDF-CFF804A6EA3F"), TypeOfNumber.Abbreviated },
        };

        /// <summary>
        /// Translates a stored Guid into the SMPP data coding. Only Default, IA5, Latin1 and UCS2
        /// are reachable through this table.
        /// </summary>
        public static readonly Dictionary<Guid, DataCoding> Encodings = new Dictionary<Guid, DataCoding>
        {
            { new Guid("20A1901A-DA8C-46BE-AB86-0CBEC1B9944F"), DataCoding.Default },
            { new Guid("094CBD77-92B4-4134-9E35-56230717135A"), DataCoding.IA5 },
            { new Guid("26EEEE0D-E2E3-4E4C-9B87-2129C6CEEF1D"), DataCoding.Latin1 },
            { new Guid("67608F1C-D05E-4F20-B7DD-6A3E96E9C74F"), DataCoding.UnicodeUTF16UCS2 },
        };

        /// <summary>
        /// Reuses the CommunicationType Guids as keys, so each of the three communication types
        /// maps one-to-one to a UsingNumberTypes value.
        /// </summary>
        public static readonly Dictionary<Guid, UsingNumberTypes> NumberTypesIds =
            new Dictionary<Guid, UsingNumberTypes>
            {
                {CommunicationType.Other, UsingNumberTypes.Other},
                {CommunicationType.Business, UsingNumberTypes.Business},
                {CommunicationType.Mobile, UsingNumberTypes.Mobile}
            };
    }
}
