/*
 * Holds every user-facing POS message as an English and Farsi pair, keyed by PosMsg. Get picks the
 * Farsi text when IsFarsi accepts the language tag and the English text otherwise, so the mappers
 * and PosService can localise a result by passing the caller's language through. Entries that
 * contain {0} come back unformatted, so the caller must fill the placeholder.
 */
using System;
using System.Collections.Generic;

namespace TelviZo.Pos
{
    /// <summary>
    /// Bilingual (English / Farsi) message catalogue.
    /// </summary>
    public static class PosStrings
    {
        /// <summary>
        /// Get indexes this dictionary directly, so every PosMsg value that Get is called with
        /// needs an entry here; a missing one throws KeyNotFoundException instead of returning
        /// empty text. The English and Farsi texts of one entry are not always word-for-word
        /// equivalents.
        /// </summary>
        private static readonly Dictionary<PosMsg, (string En, string Fa)> Table = new Dictionary<PosMsg, (string, string)>
        {
            { PosMsg.FailureToCommunicate, ("Failure to communicate with the center", "عدم برقراری ارتباط با مرکز") },
            { PosMsg.InsufficientInventory, ("Insufficient inventory", "موجودی کافی نمی باشد") },
            { PosMsg.CardExpired, ("The card has expired", "تاریخ انقضای کارت سپری شده است") },
            { PosMsg.CardPasswordWrong, ("The card password is wrong", "رمز کارت اشتباه است") },
            { PosMsg.CardInvalid, ("The card is invalid", "کارت نامعتبر است") },
            { PosMsg.UnauthorizedTransaction, ("Unauthorized transaction", "تراکنش غیر مجاز") },
            { PosMsg.TerminalNotAuthorized, ("The terminal is not authorized", "پایانه غیر مجاز است") },
            { PosMsg.AmountOverLimit, ("The transaction amount is over the limit", "مبلغ تراکنش بیش از حد مجاز می باشد") },
            { PosMsg.PasswordEntriesExceeded, ("The number of incorrect password entries has exceeded the limit", "تعداد دفعات ورود رمز غلط بیش از حد مجاز است") },
            { PosMsg.CancelRequest, ("Cancel request", "لغو درخواست") },
            { PosMsg.TransactionInvalid, ("Transaction not completed", "تراکنش نامعتبر است") },

            { PosMsg.SuccessPayment, ("Payment success", "پرداخت یا موفقیت انجام شد.") },
            { PosMsg.ErrorOther, ("Error Payment", "تراکنش ناموفق") },
            { PosMsg.Busy, ("Pos busy", "دستگاه پوز در حال پردازش تراکنش دیگری است.") },
            { PosMsg.SocketDisconnected, ("Pos disconnected", "دستگاه پوز متصل نیست.") },
            { PosMsg.NotSuccess, ("Payment not success", "عملیات ناموفق") },

            { PosMsg.NotInitialized, ("POS service is not initialized. Please check settings.", "سرویس پوز راه‌اندازی نشده است. لطفاً تنظیمات را بررسی کنید.") },
            { PosMsg.Disconnected, ("POS device is disconnected. Please check the device and network connection.", "دستگاه پوز قطع شده است. لطفاً دستگاه و اتصال شبکه را بررسی کنید.") },
            { PosMsg.DisconnectedRetryFailed, ("POS reconnection failed: {0}", "اتصال مجدد به پوز ناموفق بود: {0}") },
            { PosMsg.TerminalNotFound, ("POS terminal not found", "دستگاه پوز یافت نشد") },
            { PosMsg.StaleDeviceResult, ("The card reader replied with the PREVIOUS transaction's result, so this payment was NOT completed. Check the reader's last receipt before charging again.", "کارتخوان پاسخِ تراکنشِ قبلی را برگرداند؛ بنابراین این پرداخت انجام نشد. قبل از ارسال دوباره، آخرین رسید دستگاه را بررسی کنید.") },
            { PosMsg.ReaderBusy,           ("The card reader is still busy with the previous payment and did not accept a connection. Finish or cancel that transaction ON THE DEVICE, then send this one again.", "کارتخوان هنوز مشغولِ پرداختِ قبلی است و اتصال را نپذیرفت. همان تراکنش را روی خودِ دستگاه تمام یا لغو کنید، بعد این یکی را دوباره بفرستید.") },
            { PosMsg.ReaderUnreachable,    ("Could not connect to the card reader at {0}. Nothing was sent — check that the device is on, on the network, and that the IP is correct.", "ارتباط با کارتخوان در آدرس {0} برقرار نشد. هیچ مبلغی ارسال نشد — روشن بودن دستگاه، اتصال شبکه و درست بودن IP را بررسی کنید.") },
            { PosMsg.ReaderReplyUnreadable, ("The card reader's reply could not be read, so the outcome of this payment is unknown. Check the reader's last receipt before charging again.", "پاسخ کارتخوان خوانده نشد و نتیجهٔ این پرداخت نامشخص است. قبل از ارسال دوباره، آخرین رسید دستگاه را بررسی کنید.") },
        };

        /// <summary>
        /// IsFarsi tests the tag case-insensitively with StartsWith. So "fa", "FA" and "fa-IR"
        /// select Farsi, and so does any other tag beginning with those two letters. A null, empty,
        /// "en" or otherwise different tag selects English, which also makes English the default
        /// when no language is configured.
        /// </summary>
        public static string Get(PosMsg msg, string lang) => IsFarsi(lang) ? Table[msg].Fa : Table[msg].En;

        /// <summary>lang is "fa" (or "fa-IR") for Farsi; anything else is English.</summary>
        public static bool IsFarsi(string lang) =>
            !string.IsNullOrEmpty(lang) && lang.StartsWith("fa", StringComparison.OrdinalIgnoreCase);
    }
}
