/*
 * Reads parameter limits from an XML settings file into ProtectParams_RangeDic, keyed by each
 * parameter's name, and declares private delegate types whose signatures cover button, combo box,
 * label, progress bar, list view and data grid updates. LoadParamsConfig only adds to the
 * dictionary and never clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using TelsaTec;


namespace DorlaLio
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// 加载参数配置
        /// </summary>
        private void LoadParamsConfig()
        {
            // The file is optional: when it is absent, or has no root element, the method returns
            // and ProtectParams_RangeDic keeps whatever it already held.
            var tempPath = AppDomain.CurrentDomain.BaseDirectory + @"Files\XML\ParamSetting.xml";
            if (!File.Exists(tempPath))
                return;

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(tempPath);
            var root = xmlDoc.DocumentElement;
            if (root == null)
                return;

            // The XPath "//Param" matches Param elements at any depth in the document, not only
            // direct children of the root.
            var paramNodes = root.SelectNodes("//Param");
            if (paramNodes == null)
                return;

            foreach (XmlNode paramNode in paramNodes)
            {
                if (paramNode.Attributes == null)
                    continue;

                // Each Param needs name, min, max, interval and default attributes, because a
                // missing one gives null before .Value is read; an unparsable number leaves 0, so
                // min="abc" is stored as min 0.
                double.TryParse(paramNode.Attributes["min"].Value, out var min);
                double.TryParse(paramNode.Attributes["max"].Value, out var max);
                double.TryParse(paramNode.Attributes["interval"].Value, out var interval);
                double.TryParse(paramNode.Attributes["default"].Value, out var defaultVal);
                var protectParameter = new Param
                {
                    name = paramNode.Attributes["name"].Value,
                    min = min,
                    max = max,
                    interval = interval,
                    defaultval = defaultVal
                };
                // The name attribute becomes the dictionary key, so later lookups go by that exact
                // text.
                ProtectParams_RangeDic.Add(protectParameter.name, protectParameter);
            }
        }

        private delegate void ButtonEventCallback();

        private delegate void CmbxAddEventCallBack(ComboBox cmbx, int type = 1);

        private delegate void ComboBoxSelectedItemCallback(ComboBox comboBox, int value);

        private delegate void GetTableNames_CallBack();

        private delegate void LabelOnOffCallback(Label label, bool isOn);

        private delegate void MonitorOnOff_CallBack();

        private delegate void MonitoringDataOnView_CallBack(List<double> columnsLanguageKeys, List<ListViewItem> lviLst);

        private delegate void PortSet_CallBack();

        private delegate void ProgressCallback(int? val);

        private delegate void SetDataGridView_Callback(string time, List<ushort> cells, ushort maxCell, ushort minCell,
            List<ushort> temps, double current, double packVoltage, ulong spareCapacity, ulong fullCapacity, string protection, string fault, string alarm);

        private delegate void SetProgressBarXColorCb(DevComponents.DotNetBar.Controls.ProgressBarX barx, System.Drawing.Color color);
    }
}
