#pragma warning disable 1591

namespace IBM.Fenmeto
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;
    using Windows.Networking.PushNotifications;

    /// <summary>
    /// Use the Push object to subscribe to push notifications for the app.
    /// </summary>
    public class WLPush
    {
        /// <summary>
        /// Create the WLPush object.
        /// </summary>
        /// <param name="appUserId"></param>
        internal WLPush(string appUserId)
        {
            // Subscribe and register calls are refused until the device token is confirmed on the
            // server, either by updateTokenIfNeeded finding nothing to update or by
            // UpdateTokenListener.onSuccess.
            this.tokenUpdatedOnServer = false;
            this.appUserId = appUserId;
        }

        public WLOnReadyToSubscribeListener onReadyToSubscribeListener { get; set; }
        public WLNotificationListener notificationListener { get; set; }

        /// <summary>
        /// Reports whether the app is subscribed to a push (event source) by the alias of the push.
        /// </summary>
        /// <param name="alias">The alias of a push (event source)</param>
        public bool isSubscribed(string alias)
        {
            // Returns false rather than throwing when the list is absent; the list is created at
            // construction, so this branch only matters if it is later set to null.
            if (subscribedEventSources != null)
            {
                return subscribedEventSources.Contains(alias);
            }
            else
                return false;
        }

        /// <summary>
        /// Reports whether the app is subscribed to a push tag.
        /// </summary>
        /// <param name="tagName">Name of the push tag.</param>
        public bool isTagSubscribed(string tagName)
        {
            if (subscribedTags != null)
            {
                return subscribedTags.Contains(tagName);
            }
            else
                return false;
        }

        /// <summary>
        /// Cache the push callback until the subscribe push method is called.
        /// An attempt to register the same native event source alias will fail.
        /// </summary>
        /// <param name="alias">The alias of a registered push (event source).</param>
        /// <param name="adapter">The name of the Java adapter.</param>
        /// <param name="eventSource">The push name (event source) inside the Java adapter.</param>
        /// <param name="eventSourceListener">Callback when receiving push.</param>
        public void registerEventSourceCallback(string alias, string adapter, string eventSource, WLEventSourceListener eventSourceListener)
        {
            if (string.IsNullOrWhiteSpace(alias))
                throw new FenmetoException(msg.getMessage("WL_EVENTSOURCE_ALIAS_NULL"));
            if (string.IsNullOrWhiteSpace(adapter))
                throw new FenmetoException(msg.getMessage("WL_EVENTSOURCE_ADAPTER_NULL"));
            if (string.IsNullOrWhiteSpace(eventSource))
                throw new FenmetoException(msg.getMessage("WL_EVENTSOURCE_NULL"));

            if (registeredEventSources == null)
            {
                registeredEventSources = new Dictionary<string, RegisteredEventSource>();
            }
            // A second registration under an alias that is already present is ignored silently:
            // the first adapter, event source and listener stay in place.
            if (registeredEventSources.ContainsKey(alias))
            {
                return;
            }

            // Registration is dropped silently, not queued, while the token is not yet confirmed
            // on the server, so callers must wait for onReadyToSubscribe before registering.
            if (!isReadyToSubscribe(alias, true))
            {
                return;
            }

            RegisteredEventSource resource = new RegisteredEventSource();
            resource.adapter = adapter;
            resource.eventSource = eventSource;
            resource.eventSourceListener = eventSourceListener;

            this.alias = alias;
            registeredEventSources.Add(alias, resource);
        }

        /// <summary>
        /// Clear the list of subscribed event sources.
        /// </summary>
        internal void clearSubscribedEventSources()
        {
            subscribedEventSources.Clear();
        }

        /// <summary>
        /// Clear the list of subscribed tags.
        /// </summary>
        internal void clearSubscribedTags()
        {
            subscribedTags.Clear();
        }

        internal void removeOldSubscribedAliases(string alias)
        {
            // Throws KeyNotFoundException if the alias was never registered, so callers must only
            // pass aliases present in registeredEventSources.
            RegisteredEventSource resource = registeredEventSources[alias];
            string currentEventSource = resource.eventSource;
            string currentAdapterName = resource.adapter;

            // Several aliases can point to the same adapter and event source pair; only the alias
            // passed in stays marked as subscribed for that pair. For example, aliases "a" and "b"
            // both on adapter X, source S: subscribing "b" removes "a" from the subscribed list.
            foreach (KeyValuePair<string, RegisteredEventSource> existentEventSource in registeredEventSources)
            {
                string aliasKey = existentEventSource.Key;
                RegisteredEventSource eventSourceObj = existentEventSource.Value;
                if (eventSourceObj.eventSource.Equals(currentEventSource) && eventSourceObj.adapter.Equals(currentAdapterName) && !aliasKey.Equals(alias))
                {
                    subscribedEventSources.Remove(aliasKey);
                }
            }
        }

        /// <summary>
        /// Add a push alias to the subscribed event sources list.
        /// </summary>
        /// <param name="alias">The push alias.</param>
        internal void addSubscribedEventSource(string alias)
        {
            // Removing the sibling aliases first keeps at most one alias per adapter and event
            // source pair in the list, and an alias already there is not added twice.
            removeOldSubscribedAliases(alias);
            if (!subscribedEventSources.Contains(alias))
            {
                subscribedEventSources.Add(alias);
            }
        }

        /// <summary>
        /// Add a tag name to the subscribed tags list.
        /// </summary>
        /// <param name="tagName">The tag name.</param>
        internal void addSubscribedTag(string tagName)
        {
            if (!subscribedTags.Contains(tagName))
            {
                subscribedTags.Add(tagName);
            }
        }

        /// <summary>
        /// Remove a push alias from the subscribed event sources list.
        /// </summary>
        /// <param name="alias">The push alias.</param>
        internal void removeSubscribedEventSource(string alias)
        {
            removeOldSubscribedAliases(alias);
            // The list holds each alias once, so one Remove unsubscribes it.
            subscribedEventSources.Remove(alias);
        }

        /// <summary>
        /// Remove a tag name from the subscribed tags list.
        /// </summary>
        /// <param name="tagName">The tag name.</param>
        internal void removeSubscribedTag(string tagName)
        {
            subscribedTags.Remove(tagName);
        }

        /// <summary>
        /// Copy the subscribed event sources from the notification subscription state object 
        /// (which is the result of the isUserSubscribed and isDeviceSubscribed Fenmeto methods).
        /// </summary>
        /// <param name="eventSources">The event source list element in the JSONObject result of isUserSubscribed and isDeviceSubscribed.</param>
        internal void updateSubscribedEventSources(JArray eventSources)
        {
            // Entries with no alias field are skipped; these add to the current list and do not
            // clear it first, so callers clear beforehand as processNotificationSubscriptionState
            // does.
            if (eventSources != null && eventSources.Count > 0)
            {
                foreach (JToken item in eventSources)
                {
                    string alias = (string)item[WLConsts.ALIAS_FIELD];
                    if (alias != null)
                        subscribedEventSources.Add(alias);
                }
            }
        }

        /// <summary>
        /// Copy the subscribed tags from the notification subscription state object 
        /// (which is the result of the isUserSubscribed and isDeviceSubscribed Fenmeto methods).
        /// </summary>
        /// <param name="tags">The tag list element in the JSONObject result of isUserSubscribed and isDeviceSubscribed.</param>
        internal void updateSubscribedTags(JArray tags)
        {
            if (tags != null && tags.Count > 0)
            {
                foreach (JToken item in tags)
                {
                    // Each tag entry is cast straight to string, so a null token becomes a null
                    // list entry.
                    subscribedTags.Add((string)item);
                }
            }
        }

        /// <summary>
        /// Check whether it is ready to subscribe push alias
        /// </summary>
        /// <param name="alias"></param>
        /// <param name="isRegistering"></param>
        /// <returns></returns>
        private bool isReadyToSubscribe(string alias, bool isRegistering)
        {
            if (!this.tokenUpdatedOnServer)
            {
                WLUtils.LOG("Can't subscribe, notification token is not updated on the server");
                return false;
            }

            // Subscribe and unsubscribe also need the alias to be registered; registration itself
            // needs only the token check.
            if (!isRegistering)
            {
                if (registeredEventSources == null || !registeredEventSources.ContainsKey(alias))
                {
                    WLUtils.LOG("No registered push event source for alias '" + alias + "'.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Subscribe the app to a push alias.
        /// </summary>
        /// <param name="alias">The events alias string, as stored on the Fenmeto Server.</param>
        /// <param name="pushOptions">Additional device parameters defined by console.</param>
        /// <param name="respListener">The response listener, for success or failure.</param>
        public void subscribe(string alias, WLPushOptions pushOptions, WLResponseListener respListener)
        {
            if (string.IsNullOrEmpty(alias))
            {
                string errorMessage = msg.getMessage("WL_SUBSCRIBE_ALIAS_NULL", new string[] { alias });
                throw new FenmetoException(errorMessage);
            }

            // When this returns false, the respListener is never called, so the caller gets no
            // success or failure callback.
            if (!isReadyToSubscribe(alias, false))
            {
                return;
            }

            // After the readiness check the alias is known to be registered, so these throws are
            // reached only if the dictionary changes between the two checks.
            RegisteredEventSource eventSourceObj = null;
            if (registeredEventSources != null)
            {
                if (registeredEventSources.ContainsKey(alias))
                {
                    eventSourceObj = registeredEventSources[alias];
                }
                else
                {
                    throw new FenmetoException(msg.getMessage("WL_SUBSCRIBE_EVENTSOURCE_NULL", new string[] { alias }));
                }
            }
            else
            {
                throw new FenmetoException(msg.getMessage("WL_SUBSCRIBE_EVENTSOURCE_NULL", new string[] { alias }));
            }

            WLRequestOptions reqOptions = new WLRequestOptions();
            reqOptions.addParameter("alias", alias);
            reqOptions.addParameter("adapter", eventSourceObj.adapter);
            reqOptions.addParameter("eventSource", eventSourceObj.eventSource);
            if (this.getAppUserId() != null)
                reqOptions.addParameter("appUserId", this.getAppUserId());

            internalSubscribe(reqOptions, pushOptions, new EventSourceSubscribeListener(alias), respListener);
        }

        /// <summary>
        /// Subscribe the app to a push tag.
        /// </summary>
        /// <param name="tagName">The push tag name</param>
        /// <param name="pushOptions">Additional device parameters defined by console.</param>
        /// <param name="respListener">The response listener, for success or failure.</param>
        public void subscribeTag(string tagName, WLPushOptions pushOptions, WLResponseListener respListener)
        {
            if (string.IsNullOrEmpty(tagName))
            {
                string errorMessage = msg.getMessage("WL_SUBSCRIBE_TAG_NULL", new string[] { tagName });
                throw new FenmetoException(errorMessage);
            }

            // Tag subscription needs no registered event source, only the confirmed token.
            if (!this.tokenUpdatedOnServer)
            {
                WLUtils.LOG("Can't subscribe, notification token is not updated on the server");
                return;
            }

            WLRequestOptions reqOptions = new WLRequestOptions();
            reqOptions.addParameter("tag", tagName);

            internalSubscribe(reqOptions, pushOptions, new TagSubscribeListener(tagName), respListener);
        }

        private void internalSubscribe(WLRequestOptions reqOptions, WLPushOptions pushOptions, WLRequestListener listener, WLResponseListener respListener)
        {
            if (pushOptions == null)
                pushOptions = new WLPushOptions();

            Dictionary<string, string> subscriptionParameters = pushOptions.subscriptionParameters;
            // Builds the JSON object by hand: keys and values are written as escaped JSON
            // strings. For example, {"a":"1","b":"2"} is built from two parameters, and the
            // trailing comma is trimmed below.
            StringBuilder subscribe = new StringBuilder("{");
            foreach (string par in subscriptionParameters.Keys)
            {
                subscribe.Append(Newtonsoft.Json.JsonConvert.ToString(par));
                subscribe.Append(":");
                subscribe.Append(Newtonsoft.Json.JsonConvert.ToString(subscriptionParameters[par]));
                subscribe.Append(",");
            }

            // With no parameters there is no trailing comma to remove, and the result is "{}".
            if (subscriptionParameters.Count > 0)
            {
                subscribe.Remove(subscribe.Length - 1, 1);
            }
            subscribe.Append("}");
            // Stored so that a later token update request made by updateTokenIfNeeded reports
            // through the most recent subscriber's listener.
            this.respListener = respListener;

            reqOptions.addParameter("subscribe", subscribe.ToString());
            reqOptions.setResponseListener(respListener);
            WLRequest req = new WLRequest(listener, reqOptions, WLConfig.getWLConfig());
            req.makeRequest("notifications");
        }

        /// <summary>
        /// Unsubscribe the app from a push (event source) with a particular alias.
        /// </summary>
        /// <param name="alias">The events alias string, as stored on the Fenmeto Server.</param>
        /// <param name="respListener">The response listener, for success or failure.</param>
        public void unsubscribe(string alias, WLResponseListener respListener)
        {
            if (string.IsNullOrEmpty(alias))
            {
                string errorMessage = msg.getMessage("WL_SUBSCRIBE_ALIAS_NULL", new string[] { alias });
                throw new FenmetoException(errorMessage);
            }

            RegisteredEventSource eventSourceObj = null;
            if (registeredEventSources != null)
            {
                if (registeredEventSources.ContainsKey(alias))
                {
                    eventSourceObj = registeredEventSources[alias];
                }
                else
                {
                    throw new FenmetoException(msg.getMessage("WL_SUBSCRIBE_EVENTSOURCE_NULL", new string[] { alias }));
                }
            }
            else
            {
                throw new FenmetoException(msg.getMessage("WL_SUBSCRIBE_EVENTSOURCE_NULL", new string[] { alias }));
            }

            // Unlike subscribe, the alias lookup here throws before the token readiness check, so
            // an unregistered alias raises an exception even before the token is ready.
            if (!isReadyToSubscribe(alias, false))
            {
                return;
            }

            WLRequestOptions reqOptions = new WLRequestOptions();
            reqOptions.addParameter("alias", alias);
            reqOptions.addParameter("adapter", eventSourceObj.adapter);
            reqOptions.addParameter("eventSource", eventSourceObj.eventSource);
            if (this.getAppUserId() != null)
                reqOptions.addParameter("appUserId", this.getAppUserId());

            internalUnsubscribe(reqOptions, new EventSourceUnSubscribeListener(alias), respListener);
        }

        /// <summary>
        /// Unsubscribe the app from a push tag.
        /// </summary>
        /// <param name="tagName">The push tag name.</param>
        /// <param name="respListener">The response listener, for success or failure.</param>
        public void unsubscribeTag(string tagName, WLResponseListener respListener)
        {
            // Tag unsubscription skips the token readiness check that subscribeTag applies.
            if (string.IsNullOrEmpty(tagName))
            {
                string errorMessage = msg.getMessage("WL_SUBSCRIBE_TAG_NULL", new string[] { tagName });
                throw new FenmetoException(errorMessage);
            }

            WLRequestOptions reqOptions = new WLRequestOptions();
            reqOptions.addParameter("tag", tagName);

            internalUnsubscribe(reqOptions, new TagUnSubscribeListener(tagName), respListener);
        }

        private void internalUnsubscribe(WLRequestOptions reqOptions, WLRequestListener listener, WLResponseListener respListener)
        {
            reqOptions.addParameter("unsubscribe", "{}");
            reqOptions.setResponseListener(respListener);
            WLRequest req = new WLRequest(listener, reqOptions, WLConfig.getWLConfig());
            req.makeRequest("notifications");
        }

        /// <summary>
        /// Run the callback method when the push notification channel is created,
        /// and check to see if the token has been updated on the server.
        /// </summary>
        /// <param name="nssObject"></param>
        internal async void updateTokenIfNeeded(JToken nssObject)
        {
            serverToken = (string)nssObject[WLConsts.TOKEN_FIELD];
            serverAppUserId = (string)nssObject[WLConsts.SERVER_APPUSERID_FIELD];
            serverLoginUserId = (string)nssObject[WLConsts.SERVER_LOGINUSERID_FIELD];
            bool tokenNeedUpdate = false;


            PushNotificationChannel channel = null;
            try
            {
                // A failure here is logged only; with no channel, tokenUpdatedOnServer stays
                // unchanged and onReadyToSubscribe is never raised.
                channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();

            }
            catch (Exception)
            {
                WLUtils.LOG("Failed to create a push notification channel");
            }

            if (channel != null)
            {
                // The same channel object may come back each time, so the handler is taken off
                // before it is added and each notification is delivered once.
                channel.PushNotificationReceived -= OnPushNotification;
                channel.PushNotificationReceived += OnPushNotification;
            }

            // Only make the server request if there is some channel URI and
            // if it isn't equal to the one we have locally cached. 
            if (channel != null && channel.Uri != null)
            {
                // The token must be sent again when an explicit app user id differs from the one
                // stored on the server.
                if (getAppUserId() != null && (serverAppUserId == null || !serverAppUserId.Equals(getAppUserId())))
                {
                    tokenNeedUpdate = true;
                }

                if (!tokenNeedUpdate && (serverToken == null || !serverToken.Equals(channel.Uri.ToString())))
                {
                    tokenNeedUpdate = true;
                }

                // With no app user id, the token is also sent again when the server's app user and
                // login user disagree, including when the app user is null but a login user
                // exists.
                if (getAppUserId() == null && ((serverAppUserId != null && !serverAppUserId.Equals(serverLoginUserId)) ||
                    (serverAppUserId == null && serverLoginUserId != null)))
                {
                    tokenNeedUpdate = true;
                }

                if (tokenNeedUpdate)
                {
                    // send device share details to server
                    WLRequestOptions reqOptions = new WLRequestOptions();
                    reqOptions.addParameter("updateToken", channel.Uri.ToString());

                    if (getAppUserId() != null)
                        reqOptions.addParameter("appUserId", getAppUserId());

                    reqOptions.setResponseListener(this.respListener);
                    UpdateTokenListener listener = new UpdateTokenListener(this.onReadyToSubscribeListener);
                    WLRequest req = new WLRequest(listener, reqOptions, WLConfig.getWLConfig());

                    req.makeRequest("notifications");
                }
                else
                {
                    // Nothing changed, so the server already holds the current URI and
                    // subscriptions may start right away.
                    this.tokenUpdatedOnServer = true;
                    if (this.onReadyToSubscribeListener != null)
                        this.onReadyToSubscribeListener.onReadyToSubscribe();
                }
            }
            // Cleared so stale server values do not linger; serverLoginUserId is not cleared.
            this.serverToken = null;
            this.serverAppUserId = null;
        }

        private async void OnPushNotification(PushNotificationChannel sender, PushNotificationReceivedEventArgs e)
        {
            switch (e.NotificationType)
            {
                case PushNotificationType.Toast:
                    JObject extendedProps = new JObject();
                    JObject payload = new JObject();

                    extendedProps.Add("type", "toast");

                    XmlDocument xmlDoc = e.ToastNotification.Content;
                    // Assumes a toast root and a visual/binding element are both present; if
                    // either is missing, GetAttribute is called on null and throws.
                    XmlElement root = (XmlElement)xmlDoc.SelectSingleNode("/toast");
                    string launchStr = root.GetAttribute("launch");

                    if (launchStr != null && launchStr.Length > 0)
                    {
                        // The launch attribute is taken as a JSON payload; "alert" is moved from
                        // the payload into the props, so the listener sees it only once.
                        payload = JObject.Parse(launchStr);
                        extendedProps.Add("alert", payload.GetValue("alert"));
                        payload.Remove("alert");
                    }

                    XmlElement binding = (XmlElement)xmlDoc.SelectSingleNode("/toast/visual/binding");
                    extendedProps.Add("template", binding.GetAttribute("template"));
                    extendedProps.Add("text", new JArray());
                    XmlNodeList textList = xmlDoc.GetElementsByTagName("text");
                    for (var i = 0; i < textList.Length; i++)
                    {
                        XmlElement text = (XmlElement)textList.ElementAt(i);
                        JArray textArray = (JArray)extendedProps.GetValue("text");
                        JObject textObj = new JObject();
                        textObj.Add("id", text.GetAttribute("id"));
                        object content = text.FirstChild;
                        if (content != null)
                        {
                            // Only the first child is read and it is cast to XmlText, so a text
                            // element whose first child is not a text node throws.
                            textObj.Add("content", ((XmlText)content).NodeValue.ToString());
                        }
                        textArray.Add(textObj);
                    }
                    dispatchNotification(extendedProps, payload);
                    // Cancel stops Windows from showing the toast or passing on the raw
                    // notification itself, since the app handles it.
                    e.Cancel = true;
                    break;

                case PushNotificationType.Raw:
                    string payloadStr = e.RawNotification.Content;
                    extendedProps = new JObject();
                    extendedProps.Add("type", "raw");
                    // The raw body is parsed with WLUtils.parseResponseTextToJSON, so its content
                    // must be acceptable to that parser.
                    dispatchNotification(extendedProps, WLUtils.parseResponseTextToJSON(payloadStr));
                    e.Cancel = true;
                    break;
                default:
                    break;
            }
        }

        private void dispatchNotification(JObject props, JObject payload)
        {
            // A payload carrying an alias goes only to that alias's event source listener; the
            // general notificationListener is not called.
            string alias = (string)payload[WLConsts.ALIAS_FIELD];
            if (alias != null)
            {
                // An alias that was not registered in this session has no listener to hear it.
                RegisteredEventSource eventSource;
                if (registeredEventSources != null && registeredEventSources.TryGetValue(alias, out eventSource))
                {
                    eventSource.eventSourceListener.onReceive(props.ToString(), payload.ToString());
                }
            }
            else
            {
                if (notificationListener != null)
                {
                    notificationListener.onMessage(props.ToString(), payload.ToString());
                }
            }
        }

        private string getAppUserId()
        {
            // An empty app user id is treated the same as none, so no appUserId parameter is sent.
            if (appUserId != null && appUserId.Length == 0)
                return null;
            return appUserId;
        }

        /// <summary>
        /// Initialize the WLPush subscribed event sources from the notification subscription state
        /// (which is the result of the isUserSubscribed and isDeviceSubscribed Fenmeto methods).
        /// </summary>
        /// <param name="nssObject">The notification subscription sate object.</param>
        public void processNotificationSubscriptionState(JToken nssObject, String appUserId)
        {
            this.appUserId = appUserId;

            // Each list is cleared even when the field is missing, so an absent field means no
            // subscriptions.
            JArray subscribedEventSources = (JArray) nssObject[WLConsts.EVENTSOURCES_FIELD];
            clearSubscribedEventSources();
            if (subscribedEventSources != null)
            {
                updateSubscribedEventSources(subscribedEventSources);
            }
            JArray subscribedTags = (JArray)nssObject[WLConsts.TAGS_FIELD];
            clearSubscribedTags();
            if (subscribedTags != null)
            {
                updateSubscribedTags(subscribedTags);
            }

            // Starts the async token check and does not wait for it.
            updateTokenIfNeeded(nssObject);
        }

        private string alias;
        private WLResponseListener respListener;
        private Dictionary<string, RegisteredEventSource> registeredEventSources;
        internal bool tokenUpdatedOnServer { get; set; }
        private List<string> subscribedEventSources = new List<string>();
        private List<string> subscribedTags = new List<string>();
        private string serverToken;
        private string serverAppUserId;
        private string serverLoginUserId;
        private string appUserId;

        private WLMessages msg = WLMessages.getInstance();

        /// <summary>
        /// Utility listener to manage the subscription to event sources.
        /// </summary>
        private class SubscribeRequestListener : WLRequestListener
        {
            /// <summary>
            /// Forwards to the caller's listener stored in the request options; a null listener is
            /// allowed.
            /// </summary>
            public virtual void onSuccess(WLResponse response)
            {
                WLResponseListener listener = response.getOptions().getResponseListener();
                if (listener != null)
                {
                    listener.onSuccess(response);
                }
            }

            public void onFailure(WLFailResponse response)
            {
                WLResponseListener listener = response.getOptions().getResponseListener();
                if (listener != null)
                {
                    listener.onFailure(response);
                }
            }
        }

        private class EventSourceSubscribeListener : SubscribeRequestListener
        {
            String alias;
            public EventSourceSubscribeListener(String alias)
            {
                this.alias = alias;
            }

            /// <summary>
            /// The local list is updated before the caller is told, so isSubscribed already returns
            /// true inside the caller's onSuccess.
            /// </summary>
            public override void onSuccess(WLResponse response)
            {
                WLClient client = WLClient.getInstance();
                WLPush push = client.getPush();
                push.addSubscribedEventSource(alias);
                base.onSuccess(response);
            }
        };

        private class TagSubscribeListener : SubscribeRequestListener
        {
            String tag;
            public TagSubscribeListener(String tag)
            {
                this.tag = tag;
            }

            public override void onSuccess(WLResponse response)
            {
                WLClient client = WLClient.getInstance();
                WLPush push = client.getPush();
                push.addSubscribedTag(this.tag);
                base.onSuccess(response);
            }
        };

        /// <summary>
        /// Utility listener to manage the unsubscription to event sources.
        /// </summary>
        private class UnSubscribeRequestListener : WLRequestListener
        {
            public virtual void onSuccess(WLResponse response)
            {
                WLResponseListener listener = response.getOptions().getResponseListener();
                if (listener != null)
                {
                    listener.onSuccess(response);
                }
            }

            public void onFailure(WLFailResponse response)
            {
                WLResponseListener listener = response.getOptions().getResponseListener();
                if (listener != null)
                {
                    listener.onFailure(response);
                }
            }
        }

        private class EventSourceUnSubscribeListener : UnSubscribeRequestListener
        {
            String alias;
            public EventSourceUnSubscribeListener(String alias)
            {
                this.alias = alias;
            }

            public override void onSuccess(WLResponse response)
            {
                WLClient client = WLClient.getInstance();
                WLPush push = client.getPush();
                // The alias is removed locally before isSuccessful is checked, so a server-side
                // failure still clears the local state.
                push.removeSubscribedEventSource(alias);

                JObject responseJSON = response.getResponseJSON();
                // The explicit cast throws if isSuccessful is missing from the response.
                bool isSuccessful = (bool)responseJSON.GetValue("isSuccessful");
                if (!isSuccessful)
                {
                    // A reply the server marks as unsuccessful arrives on the success path; it is
                    // passed to the caller as a failure.
                    onFailure(new WLFailResponse(response));
                    return;
                }
                base.onSuccess(response);
            }
        };

        private class TagUnSubscribeListener : UnSubscribeRequestListener
        {
            String tag;
            public TagUnSubscribeListener(String tag)
            {
                this.tag = tag;
            }

            public override void onSuccess(WLResponse response)
            {
                WLClient client = WLClient.getInstance();
                WLPush push = client.getPush();
                push.removeSubscribedTag(this.tag);

                JObject responseJSON = response.getResponseJSON();
                bool isSuccessful = (bool)responseJSON.GetValue("isSuccessful");
                if (!isSuccessful)
                {
                    onFailure(new WLFailResponse(response));
                    return;
                }
                base.onSuccess(response);
            }
        };

    }

    /// <summary>
    /// The listener that deals with the status of updating the device token on the console.
    /// </summary>
    class UpdateTokenListener : WLRequestListener
    {
        WLOnReadyToSubscribeListener onReadyToSubscribeListener { get; set; }
        public UpdateTokenListener(WLOnReadyToSubscribeListener listener)
        {
            this.onReadyToSubscribeListener = listener;
        }

        public void onSuccess(WLResponse response)
        {
            WLClient client = WLClient.getInstance();
            WLPush push = client.getPush();
            push.tokenUpdatedOnServer = true;
            if (onReadyToSubscribeListener != null)
            {
                onReadyToSubscribeListener.onReadyToSubscribe();
            }
        }

        public void onFailure(WLFailResponse response)
        {
            WLClient client = WLClient.getInstance();
            WLPush push = client.getPush();
            // A failure leaves subscriptions blocked and does not notify the ready listener.
            push.tokenUpdatedOnServer = false;
        }
    }

    class RegisteredEventSource
    {
         internal string adapter { get; set; }
         internal string eventSource { get; set; }
         internal WLEventSourceListener eventSourceListener { get; set; }
     }
}
