using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;


namespace ripProtocolDecoder
{
    /// <summary>
    /// Collects incoming text across reads, queues each brace-enclosed body in arrival order, and
    /// mirrors all traffic to an in-memory log and an appended file.
    /// </summary>
    public class protocolDecoder
    {
        private Socket sock;
        string logMessage="";             // messages dropped off that need to be shown in the log
        string currentMessage = "";       // messages being composed
        string logFileName = "";
        System.Text.Decoder utf8Decoder = System.Text.Encoding.UTF8.GetDecoder();  // keeps a character split across reads
        public bool requestSocketClose = false;

        Queue<string> messageQueue = new Queue<string>();

        public protocolDecoder(Socket sock, string logFileName)
        {  // constructor
            this.sock = sock;
            this.logFileName = logFileName;
        }


        public void checkForNewMessage()
        {


            if (sock == null) return;      // no connection yet, so don't bother to look at anything
            // Polls for only 1 microsecond, so a call returns almost at once when nothing is
            // waiting.
            if (!(sock.Poll(1, SelectMode.SelectRead))) return;  // no data is available yet anyway

            if (!sock.Connected) return;  // socket disconnected

            // check for a new message.  Since we have the new data available, we don't wait on the socket here.
            currentMessage += getNewData();
            while (true)
            {

                // First find the next '{', which indicates the start of a message.  All data before that is discarded; it has already been logged.


                int startStringPosition = currentMessage.IndexOf("{");

                // if the string was not found, leave now.
                if (startStringPosition == -1) return;
              

                // There is a message, so discard whatever came before it
                currentMessage = currentMessage.Substring(startStringPosition);


                // find the end of this message - we are guaranteed to be at the start already
                int endStringPosition = currentMessage.IndexOf("}");

                if (endStringPosition == -1) return;  // not enough data has yet arrived to see how long the message is.

                // there is a whole message, so grab that and then get back for more.

                processOneMessage(currentMessage.Substring(1, endStringPosition - 1));

                // Keep the closing '}' at the front. The next IndexOf("{") discards it along with
                // anything up to the next message. For example, "{ab}{c" queues "ab", leaves
                // "}{c", and the next pass keeps "{c" until its '}' arrives.
                currentMessage = currentMessage.Substring(endStringPosition);
            }


        }



        private string getNewData()
        {


            // check for new data.  


            byte[] Buffer = new byte[100];   // most messages are very small, so this will do for now
            int dataLength;

            try
            {

                dataLength = sock.Receive(Buffer);
            }
            catch (SocketException)
            {
                // the socket has broken, so drop it
                sock = null;
                // Returns no text, leaving the partial message untouched. Later calls stop at the
                // null-socket check.
                return "";
            }

            // zero bytes means the peer has closed the connection, so drop it the same way
            if (dataLength == 0)
            {
                sock = null;
                return "";
            }

            // The array is one char longer than the bytes. Trimming to charLen below removes the
            // unused tail.
            char[] chars = new char[dataLength + 1];  // intialise array of chars to place the decoded bytes into

            int charLen = utf8Decoder.GetChars(Buffer, 0, dataLength, chars, 0);

            string newData = new string(chars);

            newData = newData.Substring(0, charLen);

            writeToLog(newData);

            return newData;
        }


        public string getNewLogMessage()
        {
            // get any new message for the log and leave an empty one behind
            string tempString = logMessage;
            logMessage = "";
            return tempString;
        }


        public void writeToLog(string message)
        {

            string writtenMessage=message;

            // only write a timestamp if there is possibly a start of message in there
            if (message.StartsWith("{"))
            {
                // The timestamp is only added when this chunk itself begins with '{'. A message
                // starting mid-chunk gets none.
                writtenMessage = DateTime.Now.ToLongTimeString()+":"+writtenMessage;
            }

          
            // add this newData to the log
            logMessage += writtenMessage;

            // The file is opened and closed on every write, so each entry is flushed before
            // returning.
            using (StreamWriter sw = File.AppendText(logFileName))
            {
                sw.Write(writtenMessage);
            }
       

        }

        public void clearLog()
        {
            logMessage = "";
        }




        private void processOneMessage(string messageString)
        {

            


            messageQueue.Enqueue(messageString);
            // add a return and blank line in the log after a message
            writeToLog("\r\n");
        }

        public string getNewMessage()
        {
            // An empty queue and a received "{}" both give an empty string.
            if (messageQueue.Count == 0) return "";
            return messageQueue.Dequeue();
        }

        public void sendMessageString(string message)
        {

            if (requestSocketClose) return;

            // first wrap the outgoing message in { }
            string wrappedMessage = "{" + message + "}";
            writeToLog("Sending "+wrappedMessage + "\r\n");

            byte[] unicodeBytes = System.Text.Encoding.Unicode.GetBytes(wrappedMessage);
            // Characters outside ASCII are replaced (normally by '?') before sending.
            byte[] asciiBytes = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.ASCII, unicodeBytes);

            // The message is logged even when there is no socket to send it on.
            if (sock == null) return;
            sock.Send(asciiBytes);

        }


    }
}
