/*
 * Contract for a disposable store of WhatsApp contact records that can report existence, count and
 * list records, update one item and clear all.
 */
using System;
using System.Collections.Generic;

using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.IOS
{
    public interface IWhatsappContactDB : IDisposable
    {
        bool Exists { get; }
        int GetWhatsappContactsCount();
        IList<BaseWhatsappContactRecord> GetItems();

        int UpdateItem(BaseWhatsappContactItem<BaseWhatsappContactRecord> item);
        int ClearAll();
        void BeginUpdate();
        void EndUpdate();
    }
}//namespace
