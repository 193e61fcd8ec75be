/*
 * Maps the boxes of a performance report onto the numbered cells of a round-end theme binding. The
 * cells are five ordinary slots plus one grade slot. Begin opens a reveal on the binding, and the
 * token it returns goes with every later cell call until End closes that reveal. Many of the
 * visual steps do nothing here; only revealing, setting values and confirming reach the binding.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Contracts._Shared {
    internal sealed class PerformanceReportPrefabCells : IPerformanceReportCells {
        private readonly ContractRoundEndThemeBinding _binding;
        private readonly IReadOnlyList<ContractPerformanceReportBox> _boxes;
        private readonly int[] _slots;
        private int _token;

        /// <summary>
        /// Builds the index-to-slot table once. A grade box always takes slot 5. The first five
        /// non-null ordinary boxes take slots 0 to 4 in order. Null boxes and any later ordinary
        /// boxes get -1 and are skipped. Example: boxes [A, Grade, null, B] give slots [0, 5, -1,
        /// 1]. A null list gives an empty table, so the loop never indexes it.
        /// </summary>
        internal PerformanceReportPrefabCells(
            ContractRoundEndThemeBinding binding,
            IReadOnlyList<ContractPerformanceReportBox> boxes) {
            _binding = binding;
            _boxes = boxes;
            _slots = new int[boxes?.Count ?? 0];
            int ordinary = 0;
            for (int i = 0; i < _slots.Length; i++) {
                ContractPerformanceReportBox box = boxes[i];
                _slots[i] = box == null ? -1
                    : box.Kind == ReportPerformanceBoxKind.Grade ? 5
                    : ordinary < 5 ? ordinary++ : -1;
            }
        }

        public int Count => _slots.Length;
        public ContractPerformanceReportBox Box(int index) => _boxes[index];
        public void Begin() => _token = _binding.BeginReveal();

        public void Prepare(int index, string value) {
            if (value != null) SetValue(index, value);
        }

        /// <summary>
        /// Returns true even for a skipped slot, so the sequence still runs its fade timing for
        /// boxes the binding cannot show.
        /// </summary>
        public bool Reveal(int index) {
            int slot = _slots[index];
            if (slot >= 0) _binding.RevealCell(_token, slot);
            return true;
        }

        public void Fade(int index, float alpha) { }
        public void Activate(int index) { }

        public void SetValue(int index, string value) {
            int slot = _slots[index];
            if (slot >= 0) _binding.SetCellValue(_token, slot, value);
        }

        public void Scan(int index, float progress, int direction) { }
        public void ShowDirection(int index, bool shown) { }

        public bool Confirm(int index, bool strong) {
            int slot = _slots[index];
            if (slot >= 0) _binding.ConfirmCell(_token, slot);
            return true;
        }

        public void Flash(int index, float pulse, bool strong) { }
        public void Deactivate(int index) { }
        public void ShowFooter() { }
        public void End() => _binding.EndReveal(_token);
    }
}
